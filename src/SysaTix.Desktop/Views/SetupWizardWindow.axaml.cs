/*
 * Runs a four-page setup window whose controls are looked up by name each time they are needed,
 * and each handler skips a step when its control is missing. Radio-button handlers reshape the
 * input and destination fields as choices change, and opening the window fills in the station name
 * and device list from the engine client. One integer holds the current page, and Back and Next
 * move it through GoTo; reaching page four builds a read-only summary. Finishing patches settings
 * first, then appends a mount to the fetched list and saves it, then saves a profile, and closes
 * once the mounts are stored.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

/// <summary>
/// First-run welcome wizard. Four steps: station basics → audio input →
/// stream destination → review/apply. All input is kept on screen until
/// the last step so users can change their mind without losing early
/// answers.
/// </summary>
public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Engine client used for every settings, device, mount and profile call in this window.
    /// </summary>
    private readonly EngineClient _engine;

    /// <summary>
    /// Builds its own EngineClient; the other constructor takes one from the caller.
    /// </summary>
    public SetupWizardWindow() : this(new EngineClient()) { }

    public SetupWizardWindow(EngineClient engine)
    {
        InitializeComponent();
        _engine = engine;
        // Handlers are attached after InitializeComponent so FindControl can find the named
        // buttons. The mode strings are read only by Wire's handler: "rtp" swaps the device row
        // for the RTP row, and "loopback" lists output devices instead of input devices.
        Wire("InputWasapi", "device");
        Wire("InputLoopback", "loopback");
        Wire("InputRtp", "rtp");
        WireDest("DestFuturi", "Futuri");
        WireDest("DestAis", "AIS");
        WireDest("DestIcecast", "Icecast");
        WireDest("DestShoutcast", "SHOUTcast");
        // Prefill runs when the window opens, not in the constructor, and PrefillAsync catches its
        // own exceptions.
        Opened += async (_, _) => await PrefillAsync();
    }

    private void Wire(string radioName, string mode)
    {
        var rb = this.FindControl<RadioButton>(radioName);
        if (rb is null) return;
        rb.IsCheckedChanged += (_, _) =>
        {
            // The event also fires when a button loses its check to another in the group, so only
            // the newly checked one acts.
            if (rb.IsChecked != true) return;
            var deviceRow = this.FindControl<Grid>("DeviceRow");
            var rtpRow = this.FindControl<Grid>("RtpRow");
            if (deviceRow is not null) deviceRow.IsVisible = mode != "rtp";
            if (rtpRow is not null) rtpRow.IsVisible = mode == "rtp";
            // Not awaited; LoadDevicesAsync reports its own errors. Choosing RTP still reloads
            // input devices even though their row is hidden.
            _ = LoadDevicesAsync(mode == "loopback");
        };
    }

    private void WireDest(string radioName, string kind)
    {
        var rb = this.FindControl<RadioButton>(radioName);
        if (rb is null) return;
        rb.IsCheckedChanged += (_, _) =>
        {
            if (rb.IsChecked != true) return;
            var hostLabel = this.FindControl<TextBlock>("HostLabel");
            var portRow = this.FindControl<Grid>("PortRow");
            var userLabel = this.FindControl<TextBlock>("UserLabel");
            var pathLabel = this.FindControl<TextBlock>("PathLabel");
            if (hostLabel is not null) hostLabel.Text = kind == "Futuri" ? "CDNStream1 host" : "Ingest host";
            // Futuri destinations hide the port row, and the labels switch to Futuri wording.
            if (portRow is not null) portRow.IsVisible = kind != "Futuri";
            if (userLabel is not null) userLabel.Text = kind == "Futuri" ? "Radio ID" : "Username";
            if (pathLabel is not null) pathLabel.Text = kind == "Futuri" ? "Mount path" : "Mount / Stream";

            var hostInput = this.FindControl<TextBox>("HostInput");
            var portInput = this.FindControl<NumericUpDown>("PortInput");
            // The host is filled only when the box is empty, so a typed host survives switching
            // destinations; only Futuri has a non-empty default.
            if (hostInput is not null && string.IsNullOrEmpty(hostInput.Text))
                hostInput.Text = kind switch
                {
                    "Futuri" => "ais-east.cdnstream1.com",
                    "Icecast" => "",
                    "SHOUTcast" => "",
                    _ => "",
                };
            // The port is overwritten on every destination change, even if the user typed one: AIS
            // gets 80, every other kind gets 8000.
            if (portInput is not null)
                portInput.Value = kind switch
                {
                    "Icecast" => 8000,
                    "SHOUTcast" => 8000,
                    "AIS" => 80,
                    _ => 8000,
                };
        };
    }

    private async Task PrefillAsync()
    {
        try
        {
            var settings = await _engine.GetSettingsAsync();
            // With no settings, the station field stays as it is and the device list is not
            // loaded.
            if (settings is null) return;
            // A missing stationName becomes an empty string. A non-string value throws and is
            // shown as an error status.
            var name = settings["stationName"]?.GetValue<string>() ?? "";
            var stationInput = this.FindControl<TextBox>("StationNameInput");
            if (stationInput is not null) stationInput.Text = name;
            await LoadDevicesAsync(false);
        }
        catch (Exception ex)
        {
            ShowStatus("✗ " + ex.Message, true);
        }
    }

    /// <summary>
    /// Each item keeps the device Id in its Tag, which ResolveInput later sends as audioDeviceId.
    /// </summary>
    private async Task LoadDevicesAsync(bool loopback)
    {
        var combo = this.FindControl<ComboBox>("InputDeviceCombo");
        if (combo is null) return;
        try
        {
            // Loopback captures what an output device plays, so it lists the output devices.
            var devices = loopback ? await _engine.GetAudioOutputDevicesAsync() : await _engine.GetAudioDevicesAsync();
            combo.Items.Clear();
            foreach (var d in devices)
            {
                combo.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d.Id });
            }
            // Selects the first device only when the combo has items and no selection.
            if (combo.Items.Count > 0 && combo.SelectedIndex < 0)
                combo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            ShowStatus("✗ device list: " + ex.Message, true);
        }
    }

    private void OnBack(object? sender, RoutedEventArgs e) => GoTo(_step - 1);
    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        // Next on pages 1 to 3 advances. Entering page 4 builds the summary, for example going
        // from 3 to 4. Next on page 4 runs the finish sequence.
        if (_step < 4)
        {
            GoTo(_step + 1);
            if (_step == 4) RenderSummary();
            return;
        }
        await FinishAsync();
    }
    /// <summary>
    /// Skip closes the window without saving anything.
    /// </summary>
    private void OnSkip(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Current page, always kept between 1 and 4 by GoTo.
    /// </summary>
    private int _step = 1;

    private void GoTo(int step)
    {
        // Clamping keeps Back on page 1 at page 1.
        _step = Math.Clamp(step, 1, 4);
        for (int i = 1; i <= 4; i++)
        {
            var panel = this.FindControl<StackPanel>("Step" + i);
            if (panel is not null) panel.IsVisible = (i == _step);
        }
        var stepLabel = this.FindControl<TextBlock>("StepLabel");
        if (stepLabel is not null) stepLabel.Text = $"Step {_step} of 4";

        var back = this.FindControl<Button>("BackBtn");
        var nextBtn = this.FindControl<Button>("NextBtn");
        var skip = this.FindControl<Button>("SkipBtn");
        if (back is not null) back.IsEnabled = _step > 1;
        if (nextBtn is not null) nextBtn.Content = _step == 4 ? "Start streaming" : "Next";
        // The last page hides Skip and relabels Next, because Next now applies the setup.
        if (skip is not null) skip.IsVisible = _step < 4;
    }

    private void RenderSummary()
    {
        var host = this.FindControl<StackPanel>("SummaryHost");
        if (host is null) return;
        // The summary is rebuilt every time page 4 is entered, so clearing first prevents
        // duplicate rows after going back and forth.
        host.Children.Clear();
        var station = this.FindControl<TextBox>("StationNameInput")?.Text ?? "";
        var (inputLabel, _) = ResolveInput();
        var dest = SelectedDestination();
        // "(unnamed)" appears only when the control is missing; an empty box shows empty here,
        // while FinishAsync saves an empty name as "main".
        var mount = this.FindControl<TextBox>("MountNameInput")?.Text ?? "(unnamed)";
        var ingestHost = this.FindControl<TextBox>("HostInput")?.Text ?? "";
        var codecTag = (this.FindControl<ComboBox>("CodecCombo")?.SelectedItem as ComboBoxItem)?.Tag as string ?? "aac";
        var bitrate = (this.FindControl<ComboBox>("BitrateCombo")?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "128k";

        host.Children.Add(Row("Station name", string.IsNullOrEmpty(station) ? "—" : station));
        host.Children.Add(Row("Audio input", inputLabel));
        host.Children.Add(Row("Destination", $"{dest} → {ingestHost}"));
        host.Children.Add(Row("Mount", $"{mount} ({codecTag} {bitrate})"));
    }

    private static Grid Row(string label, string value)
    {
        // Two columns: a fixed 160-pixel label column and the value taking the remaining width.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("160,*") };
        var l = new TextBlock { Text = label, FontSize = 11, Foreground = Brush.Parse("#6e6e73") };
        var v = new TextBlock { Text = value, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Brush.Parse("#1d1d1f") };
        Grid.SetColumn(l, 0);
        Grid.SetColumn(v, 1);
        g.Children.Add(l);
        g.Children.Add(v);
        return g;
    }

    /// <summary>
    /// Returns the summary text and the settings fragment for the chosen input. RTP is checked
    /// first; otherwise loopback or WASAPI is chosen by the loopback button alone, so WASAPI is
    /// also the result when nothing is checked.
    /// </summary>
    private (string label, JsonObject patch) ResolveInput()
    {
        var rtp = this.FindControl<RadioButton>("InputRtp");
        if (rtp?.IsChecked == true)
        {
            // Without the port control the port is 5004; the cast drops any fraction.
            var port = (int)(this.FindControl<NumericUpDown>("RtpPortInput")?.Value ?? 5004);
            return ($"RTP receiver on UDP {port}", new JsonObject
            {
                ["audioSource"] = "Rtp",
                ["audioDeviceId"] = null,
                ["rtpPort"] = port,
            });
        }
        var loopback = this.FindControl<RadioButton>("InputLoopback");
        bool isLoopback = loopback?.IsChecked == true;
        var combo = this.FindControl<ComboBox>("InputDeviceCombo");
        var item = combo?.SelectedItem as ComboBoxItem;
        // Null when no device is selected; the patch then sends a null device id.
        var devId = item?.Tag as string;
        var mode = isLoopback ? "WasapiLoopback" : "Wasapi";
        var label = isLoopback
            ? $"Loopback: {item?.Content ?? "(default)"}"
            : $"WASAPI: {item?.Content ?? "(default)"}";
        return (label, new JsonObject
        {
            ["audioSource"] = mode,
            ["audioDeviceId"] = devId,
        });
    }

    private string SelectedDestination()
    {
        if (this.FindControl<RadioButton>("DestAis")?.IsChecked == true) return "AIS";
        if (this.FindControl<RadioButton>("DestIcecast")?.IsChecked == true) return "Icecast";
        if (this.FindControl<RadioButton>("DestShoutcast")?.IsChecked == true) return "SHOUTcast";
        // Futuri is the fallback whenever AIS, Icecast and SHOUTcast are all unchecked.
        return "Futuri";
    }

    private async Task FinishAsync()
    {
        try
        {
            var station = this.FindControl<TextBox>("StationNameInput")?.Text?.Trim() ?? "";
            var (_, patch) = ResolveInput();
            var mountName = this.FindControl<TextBox>("MountNameInput")?.Text?.Trim() ?? "main";
            var host = this.FindControl<TextBox>("HostInput")?.Text?.Trim() ?? "";
            var port = (int)(this.FindControl<NumericUpDown>("PortInput")?.Value ?? 8000);
            var user = this.FindControl<TextBox>("UserInput")?.Text?.Trim() ?? "";
            var path = this.FindControl<TextBox>("PathInput")?.Text?.Trim() ?? "/";
            var pass = this.FindControl<TextBox>("PassInput")?.Text ?? "";
            var codec = (this.FindControl<ComboBox>("CodecCombo")?.SelectedItem as ComboBoxItem)?.Tag as string ?? "aac";
            var bitrate = (this.FindControl<ComboBox>("BitrateCombo")?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "128k";

            // 1) Settings: station + input.
            var settingsPatch = new JsonObject(patch.ToDictionary(
                kv => kv.Key,
                kv => kv.Value is null ? null : JsonNode.Parse(kv.Value.ToJsonString())));
            // The patch nodes are copied through a JSON round-trip because a JsonNode can have
            // only one parent, and the patch object already owns them.
            settingsPatch["stationName"] = station;
            await _engine.PatchSettingsAsync(settingsPatch);

            // 2) Add a new mount-point entry to the existing ones.
            var mounts = await _engine.GetMountsAsync();
            var dest = SelectedDestination();
            // The entry is appended, not merged, so running the wizard twice adds a second mount.
            // An empty name becomes "main" and an empty path becomes "/".
            mounts.Add(new MountInfo
            {
                Name = string.IsNullOrEmpty(mountName) ? "main" : mountName,
                Type = dest,
                Host = host,
                Port = port,
                User = user,
                Pass = pass,
                Path = string.IsNullOrEmpty(path) ? "/" : path,
                Codec = codec,
                Bitrate = bitrate,
                Active = true,
            });
            var saveMounts = await _engine.PutMountsAsync(mounts);
            // A failed mount save stops here with the window open. The settings patch already sent
            // stays applied.
            if (!saveMounts.IsSuccessStatusCode)
            {
                ShowStatus($"✗ Mount save failed: HTTP {(int)saveMounts.StatusCode}", true);
                return;
            }

            // 3) Profile.
            var profile = string.IsNullOrEmpty(station) ? "Default" : station;
            // The profile is named after the station, or "Default" when the name is empty. Any
            // failure is ignored and the window still closes.
            try { await _engine.SaveProfileAsync(profile, "Created by setup wizard"); }
            catch { /* not fatal */ }

            ShowStatus("✓ Setup complete", false);
            Close();
        }
        catch (Exception ex)
        {
            // Any other exception leaves the window open on page 4 with the message shown.
            ShowStatus("✗ " + ex.Message, true);
        }
    }

    private void ShowStatus(string text, bool isError)
    {
        var status = this.FindControl<TextBlock>("StatusLabel");
        if (status is null) return;
        status.Text = text;
        // Red for errors, green otherwise; nothing is shown if StatusLabel is missing.
        status.Foreground = isError ? Brush.Parse("#ff3b30") : Brush.Parse("#34c759");
    }
}
