/*
 * Runs a settings page that stays hidden behind a password overlay. The overlay checks input
 * against a hex SHA-256 digest kept in a file under local application data. The page edits two
 * GPIO pin lists, whose labels depend on the selected mode, and sends stream settings to the
 * engine as a JSON patch. The constructor wires all handlers, and Loaded chooses the locked or
 * unlocked state from whether the lock file exists, then loads settings. Each stream edit restarts
 * a 300 ms one-shot timer, so a burst of edits sends one patch. While _suppressStreamApply is set,
 * programmatic changes send nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class UploadView : UserControl
{
    /// <summary>
    /// Recomputed on every access; the file's existence alone decides whether a password has been
    /// set.
    /// </summary>
    private static string LockFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SysaTix", "Desktop", "upload-lock.hash");

    private readonly EngineClient _engine;
    /// <summary>
    /// Bound as ItemsSource of the two pin lists, so adding or removing rows updates the UI
    /// directly.
    /// </summary>
    private readonly ObservableCollection<GpioPinRow> _gpioOnPins  = [];
    private readonly ObservableCollection<GpioPinRow> _gpioOffPins = [];
    private Timer? _streamApplyTimer;
    private bool  _suppressStreamApply;
    /// <summary>
    /// The codec that RevertCodec restores; "mp3" is also its fallback when no item carries this
    /// tag.
    /// </summary>
    private string _lastCodecTag = "mp3";
    private int   _codecGateSeq;

    /// <summary>
    /// Creates its own EngineClient when the view is built without one.
    /// </summary>
    public UploadView() : this(new EngineClient())
    {
    }

    public UploadView(EngineClient engine)
    {
        InitializeComponent();
        _engine = engine;
        Loaded += OnLoadedAsync;
        // Pressing Enter in the password box runs the same check as the unlock button.
        var unlockInput = this.FindControl<TextBox>("UnlockInput");
        if (unlockInput is not null)
            unlockInput.KeyDown += (_, e) => { if (e.Key == Key.Enter) OnUnlockClicked(this, new RoutedEventArgs()); };
        WireStreamApply();

        var onList  = this.FindControl<ItemsControl>("GpioOnList");
        var offList = this.FindControl<ItemsControl>("GpioOffList");
        if (onList  is not null) onList.ItemsSource  = _gpioOnPins;
        if (offList is not null) offList.ItemsSource = _gpioOffPins;

        var gpioEn = this.FindControl<ToggleSwitch>("GpioEnabled");
        if (gpioEn is not null)
            gpioEn.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so only IsChecked changes are handled;
                // a null IsChecked counts as off.
                if (e.Property != ToggleButton.IsCheckedProperty) return;
                var body = this.FindControl<StackPanel>("GpioBody");
                if (body is not null) body.IsVisible = gpioEn.IsChecked == true;
            };

        var modeCombo = this.FindControl<ComboBox>("GpioModeCombo");
        if (modeCombo is not null)
            modeCombo.SelectionChanged += (_, _) => UpdateGpioModeLabels();
    }

    private void UpdateGpioModeLabels()
    {
        // A missing selection or tag falls back to Momentary. An unrecognised tag matches no case
        // and leaves the labels as they were.
        var tag     = ((this.FindControl<ComboBox>("GpioModeCombo")?.SelectedItem as ComboBoxItem)?.Tag as string)
                      ?? "Momentary";
        var offGroup  = this.FindControl<StackPanel>("GpioOffGroup");
        var onLabel   = this.FindControl<TextBlock>("GpioOnLabel");
        var offLabel  = this.FindControl<TextBlock>("GpioOffLabel");

        switch (tag)
        {
            case "Momentary":
                if (offGroup is not null) offGroup.IsVisible = false;
                if (onLabel  is not null) onLabel.Text  = "TALK PINS";
                break;
            case "Latching":
                if (offGroup is not null) offGroup.IsVisible = true;
                if (onLabel  is not null) onLabel.Text  = "TALK ON PINS";
                if (offLabel is not null) offLabel.Text = "TALK OFF PINS";
                break;
            // FlipLatching shows both groups but swaps the labels, so the first list holds the
            // TALK OFF pins.
            case "FlipLatching":
                if (offGroup is not null) offGroup.IsVisible = true;
                if (onLabel  is not null) onLabel.Text  = "TALK OFF PINS";
                if (offLabel is not null) offLabel.Text = "TALK ON PINS";
                break;
        }
    }

    /// <summary>
    /// async void, so every failure is caught here and shown in the footer instead of escaping the
    /// handler. The port list is applied on the UI thread after the await.
    /// </summary>
    private async void OnScanComPorts(object? sender, RoutedEventArgs e)
    {
        try
        {
            var ports = await _engine.GetComPortsAsync();
            await Dispatcher.UIThread.InvokeAsync(() => ApplyGpioComPorts(ports));
        }
        catch (Exception ex) { ShowFooter("✗ COM port scan: " + ex.Message, true); }
    }

    /// <summary>
    /// New rows start with pin 0 for the user to edit.
    /// </summary>
    private void OnAddOnPin(object? sender, RoutedEventArgs e)  => _gpioOnPins.Add(new GpioPinRow(0));
    private void OnAddOffPin(object? sender, RoutedEventArgs e) => _gpioOffPins.Add(new GpioPinRow(0));

    private void OnRemoveOnPin(object? sender, RoutedEventArgs e)
    {
        // Each remove button carries its row in Tag; any other Tag value leaves the list
        // unchanged.
        if (sender is Button { Tag: GpioPinRow row }) _gpioOnPins.Remove(row);
    }
    private void OnRemoveOffPin(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: GpioPinRow row }) _gpioOffPins.Remove(row);
    }

    private void WireStreamApply()
    {
        var codec = this.FindControl<ComboBox>("CodecCombo");
        if (codec is not null)
            codec.SelectionChanged += async (_, _) =>
            {
                // A change the gate rejects sends no patch.
                if (!await ApplyCodecTierGateAsync(codec)) return;
                ScheduleStreamApply();
            };

        var bitrate = this.FindControl<ComboBox>("BitrateCombo");
        if (bitrate is not null) bitrate.SelectionChanged += (_, _) => ScheduleStreamApply();

        HookNumeric("TokenDelayInput",  ScheduleStreamApply);
        HookNumeric("WdLeftInput",      ScheduleStreamApply);
        HookNumeric("WdRightInput",     ScheduleStreamApply);

        var wdToggle = this.FindControl<ToggleSwitch>("WatchdogToggle");
        if (wdToggle is not null)
            wdToggle.PropertyChanged += (_, e) =>
            {
                if (e.Property == ToggleButton.IsCheckedProperty) ScheduleStreamApply();
            };
    }

    private void HookNumeric(string name, Action onChange)
    {
        var n = this.FindControl<NumericUpDown>(name);
        if (n is null) return;
        // Controls that are not found are skipped, and value changes made while suppression is on
        // are ignored.
        n.ValueChanged += (_, _) => { if (!_suppressStreamApply) onChange(); };
    }

    private void ScheduleStreamApply()
    {
        // Disposing the previous timer and starting a new one makes this a debounce. For example,
        // edits at 0, 100 and 250 ms produce a single patch at 550 ms.
        if (_suppressStreamApply) return;
        _streamApplyTimer?.Dispose();
        _streamApplyTimer = new Timer(_ =>
        {
            // The timer callback runs on a thread-pool thread, so control reads and the status
            // update are posted to the UI thread.
            Dispatcher.UIThread.Post(async () =>
            {
                var status = this.FindControl<TextBlock>("StreamApplyStatus");
                try
                {
                    var patch = BuildStreamPatch();
                    var res   = await _engine.PatchSettingsAsync(patch);
                    if (status is not null)
                    {
                        // A failed response shows its numeric status, for example "✗ HTTP 500" in
                        // red.
                        status.Text       = res.IsSuccessStatusCode ? "✓ Applied" : $"✗ HTTP {(int)res.StatusCode}";
                        status.Foreground = res.IsSuccessStatusCode
                            ? Avalonia.Media.Brush.Parse("#34c759")
                            : Avalonia.Media.Brush.Parse("#ff3b30");
                    }
                }
                catch (Exception ex)
                {
                    // Network or serialization exceptions show their message in the same status
                    // line instead of escaping the posted delegate.
                    if (status is not null)
                    {
                        status.Text       = "✗ " + ex.Message;
                        status.Foreground = Avalonia.Media.Brush.Parse("#ff3b30");
                    }
                }
            });
        }, null, 300, Timeout.Infinite);
    }

    private void RevertCodec(ComboBox codecCombo)
    {
        // Setting SelectedItem below raises SelectionChanged again, and this flag makes
        // ScheduleStreamApply return early for it. The finally block clears the flag even if
        // selection throws.
        _suppressStreamApply = true;
        try
        {
            var items = codecCombo.Items.OfType<ComboBoxItem>().ToList();
            // Tries the last accepted codec first, then "mp3", comparing tags without regard to
            // case. If neither exists, the selection is left alone.
            var match = items.FirstOrDefault(i =>
                string.Equals(i.Tag as string, _lastCodecTag, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(i =>
                    string.Equals(i.Tag as string, "mp3", StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                codecCombo.SelectedItem = match;
                _lastCodecTag = match.Tag as string ?? "mp3";
            }
        }
        finally
        {
            _suppressStreamApply = false;
        }
    }

    private JsonObject BuildStreamPatch()
    {
        // Codec comes from the item's Tag but bitrate from its Content text. When nothing is
        // selected the defaults are "aac" and "48k".
        var codec    = (this.FindControl<ComboBox>("CodecCombo")?.SelectedItem   as ComboBoxItem)?.Tag   as string ?? "aac";
        var bitrate  = (this.FindControl<ComboBox>("BitrateCombo")?.SelectedItem as ComboBoxItem)?.Content as string ?? "48k";
        // NumericUpDown values are nullable decimals; null becomes 0 for the delay and 1.0 for
        // each watchdog threshold, then each is converted to double for JSON.
        var delay    = (double)(this.FindControl<NumericUpDown>("TokenDelayInput")?.Value ?? 0);
        var wdOn     = this.FindControl<ToggleSwitch>("WatchdogToggle")?.IsChecked == true;
        var wdLeft   = (double)(this.FindControl<NumericUpDown>("WdLeftInput")?.Value  ?? 1.0m);
        var wdRight  = (double)(this.FindControl<NumericUpDown>("WdRightInput")?.Value ?? 1.0m);

        return new JsonObject
        {
            ["codec"]                        = codec,
            ["bitrate"]                      = bitrate,
            ["tokenDelayMs"]                 = delay,
            ["watchdogEnabled"]              = wdOn,
            ["watchdogThresholdLeftSeconds"] = wdLeft,
            ["watchdogThresholdRightSeconds"]= wdRight,
        };
    }

    private async void OnLoadedAsync(object? sender, RoutedEventArgs e)
    {
        // No lock file means no password exists, so the page opens unlocked with a hint.
        if (!File.Exists(LockFilePath))
        {
            UpdateLockHeader("No password set — click Lock to set one");
            ShowUnlocked();
        }
        else
        {
            ShowLocked();
        }
        // Any exception from loading settings is discarded so the page still shows.
        try { await LoadFromSettingsAsync(); } catch { }
    }

    private void OnUnlockClicked(object? sender, RoutedEventArgs e)
    {
        var input    = this.FindControl<TextBox>("UnlockInput");
        var errorBlk = this.FindControl<TextBlock>("UnlockError");
        var attempt  = input?.Text ?? "";

        // If the file was removed since the overlay appeared, the page unlocks without checking.
        if (!File.Exists(LockFilePath)) { ShowUnlocked(); return; }
        // Trim drops surrounding whitespace such as a trailing newline, which the hex digest
        // itself never contains.
        var stored = File.ReadAllText(LockFilePath).Trim();
        if (Hash(attempt) != stored)
        {
            if (errorBlk is not null) errorBlk.Text = "Incorrect password.";
            // A wrong attempt clears the box so the next try starts empty.
            if (input    is not null) input.Text    = "";
            return;
        }
        if (errorBlk is not null) errorBlk.Text = "";
        ShowUnlocked();
    }

    private async void OnLockClicked(object? sender, RoutedEventArgs e)
    {
        // Prompts only when no password is stored; otherwise the page locks straight away with the
        // existing one.
        if (!File.Exists(LockFilePath))
        {
            var top = TopLevel.GetTopLevel(this) as Window;
            if (top is null) return;

            var first = await PromptForPasswordAsync(top, "Set a password for this page");
            // An empty or cancelled first entry aborts without writing anything.
            if (string.IsNullOrEmpty(first)) return;
            var confirm = await PromptForPasswordAsync(top, "Confirm password");
            if (first != confirm)
            {
                ShowFooter("✗ Passwords did not match.", isError: true);
                return;
            }
            // Creates the SysaTix\Desktop folder on first use, because WriteAllText does not
            // create missing directories.
            Directory.CreateDirectory(Path.GetDirectoryName(LockFilePath)!);
            // Only the digest is written, never the password text.
            File.WriteAllText(LockFilePath, Hash(first));
        }
        ShowLocked();
    }

    private void ShowLocked()
    {
        var overlay  = this.FindControl<StackPanel>("LockOverlay");
        var content  = this.FindControl<StackPanel>("UnlockedContent");
        var errorBlk = this.FindControl<TextBlock>("UnlockError");
        var input    = this.FindControl<TextBox>("UnlockInput");
        if (overlay  is not null) overlay.IsVisible  = true;
        if (content  is not null) content.IsVisible   = false;
        if (errorBlk is not null) errorBlk.Text        = "";
        // Clears any earlier error and input, and focuses the box so the user can type
        // immediately.
        if (input    is not null) { input.Text = ""; input.Focus(); }
        UpdateLockHeader("Enter password to view credentials");
    }

    private void ShowUnlocked()
    {
        var overlay = this.FindControl<StackPanel>("LockOverlay");
        var content = this.FindControl<StackPanel>("UnlockedContent");
        if (overlay is not null) overlay.IsVisible = false;
        if (content is not null) content.IsVisible = true;
    }

    private void UpdateLockHeader(string text)
    {
        var hdr = this.FindControl<TextBlock>("LockHeader");
        if (hdr is not null) hdr.Text = text;
    }

    private static string Hash(string s)
    {
        // SHA-256 returns 32 bytes, and "x2" writes each byte as two lowercase hex digits (0x0A
        // becomes "0a"). The result is always 64 characters, matching the format stored in the
        // lock file.
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(s));
        var sb    = new StringBuilder();
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
