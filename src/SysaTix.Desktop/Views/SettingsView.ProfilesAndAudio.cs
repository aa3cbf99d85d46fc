/*
 * Drives the profile and audio parts of the settings page, turning button clicks and control edits
 * into engine calls and reporting each outcome through the footer text or an inline status.
 * Profile handlers take the profile name from the clicked button's Tag. They confirm or prompt
 * first, call the engine, and then reload whichever view the call changed. Audio loading reads
 * saved settings and both device lists, then fills the controls on the UI thread. The same
 * controls are later read back into a settings patch that a 300 ms one-shot timer sends,
 * restarting on each change. Small helpers find named controls and quietly do nothing when a
 * control is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Save Profile button handler — prompts for a name + optional description,
    /// then asks the engine to save the current configuration under that name.
    /// </summary>
    private async void OnSaveProfile(object? sender, RoutedEventArgs e)
    {
        // PromptAsync returns null on Cancel or when the window is closed, and whitespace-only
        // input also stops here, so no engine call is made without a usable name.
        var name = await PromptAsync("Profile name", "e.g. Morning Show");
        if (string.IsNullOrWhiteSpace(name)) return;
        // An empty description comes back as an empty string rather than null; the
        // null-conditional Trim below only guards the cancelled case.
        var desc = await PromptAsync("Description (optional)", "");
        try
        {
            var resp = await _engine.SaveProfileAsync(name.Trim(), desc?.Trim());
            ShowFooter(resp.IsSuccessStatusCode ? $"✓ Saved “{name.Trim()}”" : $"✗ Save failed: HTTP {(int)resp.StatusCode}",
                       isError: !resp.IsSuccessStatusCode);
            // The list is reloaded whether or not the save succeeded, so the shown profiles always
            // reflect the engine's current state.
            await LoadProfilesAsync();
        }
        catch (Exception ex) { ShowFooter($"✗ {ex.Message}", isError: true); }
    }

    /// <summary>
    /// Reads the profile name out of the calling Button's Tag property,
    /// confirms, then asks the engine to load that profile.
    /// </summary>
    private async void OnLoadProfile(object? sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a string are ignored silently, which is why each row button
        // must carry its profile name in Tag.
        if (sender is not Button b || b.Tag is not string name) return;
        if (!await ConfirmAsync($"Load profile “{name}”?",
                                "This replaces the current configuration and restarts audio / automation / delivery workers.")) return;
        try
        {
            // After a load the profile list itself does not change, so only the station name is
            // refreshed rather than the list.
            var resp = await _engine.LoadProfileAsync(name);
            ShowFooter(resp.IsSuccessStatusCode ? $"✓ Loaded “{name}”" : "✗ Load failed",
                       isError: !resp.IsSuccessStatusCode);
            // Refresh the runtime station name.
            await LoadStationNameAsync();
        }
        catch (Exception ex) { ShowFooter($"✗ {ex.Message}", isError: true); }
    }

    /// <summary>
    /// Delete a profile — confirms then asks the engine to delete it. Same
    /// Tag-as-string pattern as OnLoadProfile.
    /// </summary>
    private async void OnDeleteProfile(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string name) return;
        if (!await ConfirmAsync($"Delete profile “{name}”?", "This cannot be undone.")) return;
        try
        {
            // Unlike load, a delete changes the list, so the profiles are reloaded afterward.
            var resp = await _engine.DeleteProfileAsync(name);
            ShowFooter(resp.IsSuccessStatusCode ? $"✓ Deleted “{name}”" : "✗ Delete failed",
                       isError: !resp.IsSuccessStatusCode);
            await LoadProfilesAsync();
        }
        catch (Exception ex) { ShowFooter($"✗ {ex.Message}", isError: true); }
    }

    /// <summary>
    /// Export a profile to a .json file — opens a save dialog, downloads the
    /// profile JSON via the export endpoint, then writes to the user's pick.
    /// </summary>
    private async void OnExportProfile(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string name) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        // A null result means the user cancelled the dialog, which ends the export with no
        // message.
        var pick = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = $"Export profile \"{name}\"",
            SuggestedFileName = $"{name}.profile.json",
            DefaultExtension = "json",
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Profile JSON") { Patterns = ["*.json"] } },
        });
        if (pick is null) return;
        try
        {
            // A separate HttpClient fetches the export URL directly, so the API token header has
            // to be attached here by hand; it is added only when the token is non-empty.
            using var http = new System.Net.Http.HttpClient();
            var token = SysaTix.Desktop.Services.TokenLoader.Read();
            if (!string.IsNullOrEmpty(token)) http.DefaultRequestHeaders.Add("X-Api-Token", token);
            // The whole profile is downloaded before the picked file is opened, so a failed
            // request throws before anything is written through the stream.
            var bytes = await http.GetByteArrayAsync(_engine.ProfileExportUrl(name));
            await using var stream = await pick.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            ShowFooter("✓ Exported profile", isError: false);
        }
        catch (Exception ex) { ShowFooter($"✗ Export failed: {ex.Message}", isError: true); }
    }

    /// <summary>
    /// Import a profile from a .json file — picker + import endpoint, refresh
    /// profile list afterward so the newly-imported entry is loadable.
    /// </summary>
    private async void OnImportProfile(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Import profile",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Profile JSON") { Patterns = ["*.json"] } },
        });
        // With AllowMultiple false, at most one file is used; an empty result means the picker was
        // cancelled.
        if (files.Count == 0) return;
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream);
            var contents = await reader.ReadToEndAsync();
            // The file text is sent as read, and any parsing or validation is left to the engine's
            // import call.
            var resp = await _engine.ImportProfileAsync(contents);
            if (resp.IsSuccessStatusCode)
            {
                ShowFooter("✓ Imported profile", isError: false);
                await LoadProfilesAsync();
            }
            else
            {
                // On failure the response body is shown verbatim, so the engine's own error text
                // reaches the user.
                var detail = await resp.Content.ReadAsStringAsync();
                ShowFooter($"✗ Import failed: {detail}", isError: true);
            }
        }
        catch (Exception ex) { ShowFooter($"✗ {ex.Message}", isError: true); }
    }

    // ───────────────────────────────────── audio sources ─────────────────────

    /// <summary>
    /// Populates the audio configuration section from the current engine
    /// settings. Fetches the capture and output device lists in parallel so
    /// the input combo and the output combo can both be filled once they
    /// have arrived.
    /// </summary>
    private async Task LoadAudioAsync()
    {
        try
        {
            var settings = await _engine.GetSettingsAsync();
            // A null settings object leaves every control as it was and shows no error.
            if (settings is null) return;
            var captureTask = _engine.GetAudioDevicesAsync();
            var renderTask = _engine.GetAudioOutputDevicesAsync();
            // Both device lists are requested before either is awaited, so the two requests
            // overlap; Result is then safe because WhenAll has completed.
            await Task.WhenAll(captureTask, renderTask);
            var capture = captureTask.Result;
            var render = renderTask.Result;

            // Read current saved values from the engine settings.
            var currentType = settings["audioSource"]?.GetValue<string>() ?? "Wasapi";
            // Each setting falls back to a default when the key is absent: source "Wasapi", ports
            // 5004, ffmpeg path "ffmpeg", monitor 0 dB, and null device ids.
            var currentDevice = settings["audioDeviceId"]?.GetValue<string>();
            var currentRtp = settings["rtpPort"]?.GetValue<int?>() ?? 5004;
            var currentRelayH = settings["rtpRelayHost"]?.GetValue<string>();
            var currentRelayP = settings["rtpRelayPort"]?.GetValue<int?>() ?? 5004;
            var currentFf = settings["ffmpegPath"]?.GetValue<string>() ?? "ffmpeg";
            var currentOut = settings["audioOutputDeviceId"]?.GetValue<string>();
            var currentMon = settings["monitorLevelDb"]?.GetValue<float?>() ?? 0f;

            // Controls are touched only inside this UI-thread callback, since the awaits above may
            // resume on another thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // AudioInputCombo — None, RTP, capture devices, then loopback devices.
                if (this.FindControl<ComboBox>("AudioInputCombo") is { } inputCombo)
                {
                    // Item tags use the prefix scheme that SourceMap and ParseSourceTag translate:
                    // "none:", "rtp:", "wasapi:" plus a capture id, or "loopback:" plus an output
                    // id.
                    var items = new List<ComboBoxItem>
                    {
                        new() { Tag = "none:", Content = "— None (no audio capture) —" },
                        new() { Tag = "rtp:", Content = "RTP — Network (UDP)" },
                    };
                    foreach (var d in capture)
                        items.Add(new ComboBoxItem { Tag = "wasapi:" + d.Id, Content = d.Name });
                    foreach (var d in render)
                        items.Add(new ComboBoxItem { Tag = "loopback:" + d.Id, Content = d.Name + " (Loopback)" });
                    inputCombo.ItemsSource = items;
                    // Example: saved type "WasapiLoopback" with device "X" gives "loopback:X",
                    // which selects the output device with Id X. A saved Wasapi source with a null
                    // device gives "wasapi:", which matches no device unless one has an empty Id,
                    // so selection falls back to None.
                    var savedTag = SourceMap(currentType, currentDevice);
                    inputCombo.SelectedItem = items.FirstOrDefault(i =>
                        string.Equals(i.Tag as string, savedTag, StringComparison.Ordinal))
                        ?? items[0];
                }

                // RTP port — only visible when audio source = RTP network.
                if (this.FindControl<NumericUpDown>("RtpPortInput") is { } rtpInput)
                    rtpInput.Value = currentRtp;
                // Row visibility reflects the saved type only; later edits in the combo do not
                // change it here.
                if (this.FindControl<Grid>("RtpPortRow") is { } rtpRow)
                    rtpRow.IsVisible = currentType == "Rtp";

                // RTP relay
                if (this.FindControl<TextBox>("RtpRelayHostInput") is { } relayHost)
                    relayHost.Text = currentRelayH ?? "";
                if (this.FindControl<NumericUpDown>("RtpRelayPortInput") is { } relayPort)
                    relayPort.Value = currentRelayP;
                // The relay port row is shown only when a relay host is saved, matching the rule
                // in BuildAudioPatch that a non-blank host is what enables the relay.
                if (this.FindControl<Grid>("RtpRelayPortRow") is { } relayRow)
                    relayRow.IsVisible = !string.IsNullOrWhiteSpace(currentRelayH);

                // FFmpeg path
                if (this.FindControl<TextBox>("FfmpegPathInput") is { } ffmpeg)
                    ffmpeg.Text = currentFf;

                // Output device combo
                if (this.FindControl<ComboBox>("OutputDeviceCombo") is { } outputCombo)
                {
                    // An empty Tag stands for no output device, and a null saved id is compared as
                    // "" so it selects this entry.
                    var items = new List<ComboBoxItem>
                    {
                        new() { Tag = "", Content = "— None —" },
                    };
                    foreach (var d in render)
                        items.Add(new ComboBoxItem { Tag = d.Id, Content = d.Name });
                    outputCombo.ItemsSource = items;
                    outputCombo.SelectedItem = items.FirstOrDefault(i =>
                        string.Equals(i.Tag as string, currentOut ?? "", StringComparison.Ordinal))
                        ?? items[0];
                }

                // Monitor gain
                if (this.FindControl<Avalonia.Controls.Slider>("MonitorLevelSlider") is { } slider)
                    slider.Value = currentMon;
                // The int cast truncates toward zero, so -3.7 dB is labelled "-3 dB".
                if (this.FindControl<TextBlock>("MonitorLevelLabel") is { } label)
                    label.Text = $"{(int)currentMon} dB";
            });
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Audio config: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Maps a saved source type and device back to a combo tag; any type not listed, including
    /// "Wasapi", becomes "wasapi:" plus the device id, with null giving just "wasapi:".
    /// </summary>
    private static string SourceMap(string type, string? deviceId) => type switch
    {
        "None"            => "none:",
        "Rtp"             => "rtp:",
        "WasapiLoopback"  => "loopback:" + deviceId,
        _                 => "wasapi:" + deviceId,
    };

    /// <summary>
    /// Debounced settings patch — fires 300 ms after the most recent
    /// control change so a slider drag or rapid sequence of edits doesn't
    /// hammer the engine. Also updates the inline apply status.
    /// </summary>
    private void ScheduleAudioApply()
    {
        // While suppression is on, edits schedule nothing, so programmatic updates to the controls
        // can be kept from sending patches.
        if (_suppressAudioApply) return;
        // Disposing the previous timer stops its pending callback, so only the last change within
        // 300 ms sends a patch.
        _audioApplyTimer?.Dispose();
        // The period is Infinite, so each timer fires once. Its callback runs on a thread-pool
        // thread, so the work is posted to the UI thread where the controls can be read.
        _audioApplyTimer = new System.Threading.Timer(_ =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                var status = this.FindControl<TextBlock>("AudioApplyStatus");
                try
                {
                    // The patch is built when the timer fires rather than when it is scheduled, so
                    // it carries the controls' latest values.
                    var patch = BuildAudioPatch();
                    var resp = await _engine.PatchSettingsAsync(patch);
                    if (status is not null)
                    {
                        status.Text = resp.IsSuccessStatusCode ? "✓ Applied" : $"✗ HTTP {(int)resp.StatusCode}";
                        status.Foreground = resp.IsSuccessStatusCode
                            ? Avalonia.Media.Brush.Parse("#34c759") : Avalonia.Media.Brush.Parse("#ff3b30");
                    }
                }
                catch (Exception ex)
                {
                    if (status is not null) { status.Text = $"✗ {ex.Message}"; status.Foreground = Avalonia.Media.Brush.Parse("#ff3b30"); }
                }
            });
        }, null, dueTime: 300, period: System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Assembles the JSON object for the settings patch, reading the
    /// current state of every audio control on the Settings page.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject BuildAudioPatch()
    {
        // Any missing control falls back to a default below instead of leaving its key out.
        var inputCombo = this.FindControl<ComboBox>("AudioInputCombo");
        var rtpPort    = this.FindControl<NumericUpDown>("RtpPortInput");
        var relayH     = this.FindControl<TextBox>("RtpRelayHostInput");
        var relayPort  = this.FindControl<NumericUpDown>("RtpRelayPortInput");
        var ffmpeg     = this.FindControl<TextBox>("FfmpegPathInput");
        var outCombo   = this.FindControl<ComboBox>("OutputDeviceCombo");
        var monSlider  = this.FindControl<Avalonia.Controls.Slider>("MonitorLevelSlider");

        // With no selected item the tag "wasapi:" is parsed, giving source "Wasapi" and an empty
        // device id rather than null.
        var (audioType, audioDeviceId) = ParseSourceTag(
            (inputCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "wasapi:");
        // The relay is enabled exactly when the trimmed host is non-blank, and a blank host is
        // sent as null.
        var relayHost = relayH?.Text?.Trim() ?? "";

        return new System.Text.Json.Nodes.JsonObject
        {
            ["audioSource"]        = audioType,
            ["audioDeviceId"]      = audioDeviceId,
            ["rtpPort"]            = (int)(rtpPort?.Value ?? 5004),
            ["rtpRelayEnabled"]    = !string.IsNullOrWhiteSpace(relayHost),
            ["rtpRelayHost"]       = string.IsNullOrWhiteSpace(relayHost) ? null : relayHost,
            ["rtpRelayPort"]       = (int)(relayPort?.Value ?? 5004),
            ["ffmpegPath"]         = string.IsNullOrWhiteSpace(ffmpeg?.Text) ? "ffmpeg" : ffmpeg!.Text!.Trim(),
            ["audioOutputDeviceId"] = (outCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            ["monitorLevelDb"]     = (float?)(monSlider?.Value ?? 0),
        };
    }

    /// <summary>
    /// Converts a linear amplitude to dBFS for the named meter. For example, 1.0 gives 0 dB and 0.5
    /// gives about -6.02 dB.
    /// </summary>
    private void SetMeter(string controlName, float linear)
    {
        // A missing or differently typed control makes the update a no-op.
        if (this.FindControl<SysaTix.Desktop.Controls.AnalogVuMeter>(controlName) is not { } m) return;
        // Linear → dBFS, floored at -60.
        double db = linear <= 1e-6f ? -60.0 : 20.0 * Math.Log10(linear);
        // Values at or below 1e-6, including zero and negatives, become -60 so Log10 never
        // receives zero or a negative number.
        m.ValueDb = db;
    }

    /// <summary>Decodes the prefix-tagged source mode the engine uses internally.</summary>
    private static (string? AudioSource, string? DeviceId) ParseSourceTag(string tag) => tag switch
    {
        "none:" => ("None", null),
        "rtp:"  => ("Rtp",  null),
        _ when tag.StartsWith("loopback:") => ("WasapiLoopback", tag[("loopback:".Length)..]),
        _ when tag.StartsWith("wasapi:")   => ("Wasapi",          tag[("wasapi:".Length)..]),
        _ => ("Wasapi", null),
    };

    /// <summary>
    /// Selects the first item whose Tag equals the given string by ordinal comparison; with no
    /// match the current selection is left unchanged.
    /// </summary>
    private void SetComboTag(string controlName, string tag)
    {
        if (this.FindControl<ComboBox>(controlName) is not { } c) return;
        foreach (var item in c.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, tag, StringComparison.Ordinal))
            {
                c.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Same as SetComboTag but matches Content, so items whose Content is not a plain string can
    /// never be selected this way.
    /// </summary>
    private void SetComboText(string controlName, string text)
    {
        if (this.FindControl<ComboBox>(controlName) is not { } c) return;
        foreach (var item in c.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content as string, text, StringComparison.Ordinal))
            {
                c.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Only a TextBlock with this name is updated; any other control type is ignored.
    /// </summary>
    private void Set(string controlName, string text)
    {
        if (this.FindControl<TextBlock>(controlName) is { } tb)
            tb.Text = text;
    }

    /// <summary>
    /// Errors are shown in red and successes in blue, using the same red as the audio apply status.
    /// </summary>
    private void ShowFooter(string text, bool isError)
    {
        if (this.FindControl<TextBlock>("FooterMessage") is { } tb)
        {
            tb.Text = text;
            tb.Foreground = isError
                ? Avalonia.Media.Brush.Parse("#ff3b30")
                : Avalonia.Media.Brush.Parse("#007aff");
        }
    }

    private async Task<string?> PromptAsync(string title, string watermark)
    {
        // The dialog is built in code each time it is called and is discarded after it closes.
        var box = new Window
        {
            Title = title,
            Width = 380, Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
        };
        var input = new TextBox { Watermark = watermark, Margin = new Avalonia.Thickness(20, 16, 20, 8) };
        // The button handlers set result before closing. Closing through the title bar leaves it
        // null, the same as Cancel.
        string? result = null;
        var ok = new Button { Content = "OK", Background = Avalonia.Media.Brush.Parse("#007aff"), Foreground = Avalonia.Media.Brushes.White };
        var cancel = new Button { Content = "Cancel" };
        ok.Click += (_, _) => { result = input.Text?.Trim(); box.Close(); };
        cancel.Click += (_, _) => { result = null; box.Close(); };
        box.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(20, 16, 20, 0) },
                input,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Avalonia.Thickness(20, 8, 20, 16),
                    Children = { cancel, ok }
                }
            }
        };
        // With a Window parent the call waits for the dialog to close. Otherwise Show returns at
        // once and null is returned before the user can type anything.
        if (TopLevel.GetTopLevel(this) is Window parent) await box.ShowDialog(parent);
        else box.Show();
        return result;
    }
}
