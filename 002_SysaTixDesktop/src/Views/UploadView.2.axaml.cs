using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class UploadView : UserControl
{
    /// <summary>
    /// Modal text prompt for the lock password.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> PromptForPasswordAsync(Window owner, string title)
    {
        Window dialog = new Window { Title = title, Width = 360, Height = 160, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBox input = new TextBox { PasswordChar = '•', Width = 280, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        Button ok = new Button { Content = "OK", Background = Avalonia.Media.Brush.Parse("#007aff"), Foreground = Avalonia.Media.Brushes.White,
            Padding = new Avalonia.Thickness(14, 6) };
        Button cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(14, 6), Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        string? result = null;
        // Enter and OK both return the current text, which may be empty. Cancel and closing the
        // window return null, so callers can tell cancel apart from an empty password.
        ok.Click += (_, _) => { result = input.Text; dialog.Close(); };
        cancel.Click += (_, _) => { result = null; dialog.Close(); };
        input.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { result = input.Text; dialog.Close(); } };
        StackPanel buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { cancel, ok } };
        StackPanel panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 8, Children = {
            new TextBlock { Text = title, FontSize = 13, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Avalonia.Media.Brush.Parse("#1d1d1f") },
            input, buttons } };
        dialog.Content = panel;
        // Focus is set once the window has opened, so typing goes straight into the password box.
        dialog.Opened += (_, _) => input.Focus();
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Does nothing when the engine returns no settings. Each missing key falls back to its own
    /// default, for example bitrate "192", watchdog levels "-70" and debounce "2000".
    /// </summary>
    private async System.Threading.Tasks.Task LoadFromSettingsAsync()
    {
        JsonObject? s = await _engine.GetSettingsAsync();
        if (s == null) return;
        // Settings applied to UI on the UI thread.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {

        // Stream / encoder
        string ct = s["contentType"]?.ToString() ?? "";
        // Maps the stored MIME type back to a codec tag by substring. "mpeg" is checked first, so
        // "audio/mpeg" becomes mp3. Anything unrecognised, including an empty or missing value,
        // falls through to "ogg".
        string codec = ct.Contains("mpeg", StringComparison.OrdinalIgnoreCase) ? "mp3"
            : ct.Contains("aac", StringComparison.OrdinalIgnoreCase) ? "aac"
            : ct.Contains("flac", StringComparison.OrdinalIgnoreCase) ? "flac" : "ogg";
        SetSelectedTag("CodecCombo", codec);
        SetSelectedTag("BitrateCombo", s["bitrate"]?.ToString() ?? "192");
        SetText("StationIdInput", s["stationId"]?.ToString() ?? "");

        // JSON-driven watchdog + token handling
        bool? wd = s["watchdog"]?["enabled"]?.GetValue<bool?>();
        // A missing or null "enabled" value turns the watchdog on by default.
        WatchdogToggle.IsChecked = wd ?? true;
        SetText("WdLeftInput", s["watchdog"]?["leftDb"]?.ToString() ?? "-70");
        SetText("WdRightInput", s["watchdog"]?["rightDb"]?.ToString() ?? "-70");
        SetText("TokenDelayInput", s["tokenGraceDelayInput"]?.ToString() ?? "0");

        // Audio PC GPIO/COM connection (power cut at low watchdog + boot)
        bool gpio = s["gpioEnabled"]?.GetValue<bool?>() ?? false;
        GpioEnabled.IsChecked = gpio;
        GpioBody.IsVisible = gpio;
        SetText("GpioComCombo", s["gpioCom"]?.ToString() ?? "COM3");
        SetText("GpioModeInput", s["gpioMode"]?.ToString() ?? "activeLow");
        SetText("GpioDebounceInput", s["gpioDebounceMs"]?.ToString() ?? "2000");
        var onPins = s["gpioOnPins"]?.AsArray();
        GpioOnList.Items.Clear();
        if (onPins != null)
            foreach (var p in onPins)
                GpioOnList.Items.Add(new TextBox { Text = p?.ToString() ?? "", Width = 140 });
        else
            GpioOnList.Items.Add(new TextBox { Text = "DTR", Width = 140 });
        // A missing "gpioOffPins" hides the whole OFF group rather than adding a default row,
        // unlike the ON list, which falls back to a single "DTR" entry.
        var offPins = s["gpioOffPins"]?.AsArray();
        GpioOffList.Items.Clear();
        if (offPins != null)
            foreach (var p in offPins)
                GpioOffList.Items.Add(new TextBox { Text = p?.ToString() ?? "", Width = 140 });
        else
            GpioOffGroup.IsVisible = false;
        // Fire-and-forget: the port scan runs after this UI block and replaces the combo items, so
        // the text set above is only shown until the scan finishes. Failures are swallowed inside
        // the scan.
        _ = OnScanComPortsAndSelect(s["gpioCom"]?.ToString() ?? "");

        // S3 upload
        bool s3 = s["enabled"]?.GetValue<bool?>() ?? false;
        S3Enabled.IsChecked = s3;
        SetText("S3Bucket", s["bucket"]?.ToString() ?? "");
        SetComboText("S3Region", s["region"]?.ToString() ?? "EU (Frankfurt)");
        });
}

/// <summary>Scan COM ports and select the given one.</summary>
private async System.Threading.Tasks.Task OnScanComPortsAndSelect(string select)
{
    try
    {
        var ports = await _engine.GetComPortsAsync();
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
        var c = this.FindControl<ComboBox>("GpioComCombo");
        if (c == null) return;
        c.Items.Clear();
        foreach (var p in ports)
        {
            var item = new ComboBoxItem { Tag = p, Content = p };
            c.Items.Add(item);
            if (string.Equals(p, select, StringComparison.OrdinalIgnoreCase)) c.SelectedItem = item;
        }
        });
    }
    catch { /* not critical */ }
}

    /// <summary>
    /// Matches items by their string Content; leaves the selection unchanged when no item matches.
    /// </summary>
    private void SetComboText(string controlName, string text)
    {
        ComboBox combo = this.FindControl<ComboBox>(controlName);
        if (combo is null) return;
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            if (Equals(item.Content as string, text)) { combo.SelectedItem = item; break; }
        }
    }

    private void SetText(string name, string value)
    {
        TextBox tb = this.FindControl<TextBox>(name);
        if (tb is not null) tb.Text = value;
    }

    /// <summary>
    /// Matches by string Tag; leaves the selection unchanged when no tag matches.
    /// </summary>
    private void SetSelectedTag(string comboName, string tag)
    {
        ComboBox combo = this.FindControl<ComboBox>(comboName);
        if (combo is null) return;
        foreach (object item in combo.Items)
        {
            ComboBoxItem ci = item as ComboBoxItem;
            if (ci is not null && ci.Tag as string == tag)
            {
                combo.SelectedItem = ci;
                break;
            }
        }
    }

    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        await SaveAsync();
    }

    /// <summary>
    /// Saves the settings to the engine and
    /// restarts the engine (Stop then Start) so the changes take effect.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SaveAsync()
    {
        JsonObject payload = new JsonObject();

        // Stream / encoder
        string codec = (CodecCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "ogg";
        // Inverse of the mapping in LoadFromSettingsAsync. A missing selection or an unknown tag
        // is saved as "application/ogg".
        payload["contentType"] = codec == "mp3" ? "audio/mpeg" : codec == "aac" ? "audio/aac" : codec == "flac" ? "audio/flac" : "application/ogg";
        // The Tag must parse as an integer; a non-numeric tag throws.
        payload["bitrate"] = int.Parse((BitrateCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "192");
        payload["stationId"] = StationIdInput.Text?.Trim() ?? "";

        // Watchdog
        payload["watchdog"] = new JsonObject
        {
            ["enabled"] = WatchdogToggle.IsChecked ?? true,
            ["leftDb"] = Math.Min(-20, Math.Max(-100, WdLeftInput.Text is null ? -70 : (int)double.Parse(WdLeftInput.Text))),
            ["rightDb"] = Math.Min(-20, Math.Max(-100, WdRightInput.Text is null ? -70 : (int)double.Parse(WdRightInput.Text)))
        };
        // Throws FormatException on empty or non-numeric text, which aborts the save before
        // anything reaches the engine. A fractional value such as "1.9" is truncated to 1.
        payload["tokenGraceDelayInput"] = (int)(double.Parse(TokenDelayInput.Text ?? "0"));

        // Audio PC GPIO/COM connection (power cut at low watchdog + boot)
        payload["gpioEnabled"] = GpioEnabled.IsChecked ?? false;
        // Prefers the Tag of the selected scanned port, then free text typed in the combo, then
        // "COM3".
        payload["gpioCom"] = (GpioComCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? GpioComCombo.Text?.Trim() ?? "COM3";
        payload["gpioMode"] = GpioModeCombo.Text?.Trim() ?? "activeLow";
        payload["gpioDebounceMs"] = (int)double.Parse(GpioDebounceInput.Text ?? "2000");
        // Selected ON-pin devices (multi-select).
        var onSel = GpioOnList.ItemsSource != null ? GpioOnList.ItemsSource.OfType<DeviceRow>().Where(r => r.IsSelected) : Enumerable.Empty<DeviceRow>();
        // The ON and OFF pins are read from DeviceRow items in ItemsSource, not from the TextBoxes
        // added to Items on load. With no ItemsSource, an empty array is saved.
        payload["gpioOnPins"] = new JsonArray(onSel.Select(r => (JsonNode)r.Usb).ToArray());
        // Selected OFF-pin devices
        var offSel = GpioOffList.ItemsSource != null ? GpioOffList.ItemsSource.OfType<DeviceRow>().Where(r => r.IsSelected) : Enumerable.Empty<DeviceRow>();
        payload["gpioOffPins"] = new JsonArray(offSel.Select(r => (JsonNode)r.Usb).ToArray());

        // S3
        payload["enabled"] = S3Enabled.IsChecked ?? false;
        payload["bucket"] = S3Bucket.Text?.Trim() ?? "";
        payload["region"] = (S3Region.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        payload["accessKeyId"] = S3AccessKey.Text ?? "";
        payload["secretAccessKey"] = S3SecretKey.Text ?? "";

        // Settings are persisted before the restart, so a failure in StopAsync or StartAsync
        // leaves the new settings stored but not applied.
        await _engine.SaveSettingsAsync(payload);

        // Restart the engine so the new settings take effect ("Restart" behaviour).
        await _engine.StopAsync();
        await _engine.StartAsync();

        ShowFooter("Settings saved — stream restarted.", false);
        return true;
    }

    private async void OnTestS3Clicked(object sender, RoutedEventArgs e)
    {
        // Persists only the S3 fields before testing, so the test runs against what is typed, not
        // what was last saved.
        await _engine.SaveSettingsAsync(new JsonObject
        {
            ["enabled"] = S3Enabled.IsChecked ?? false,
            ["bucket"] = S3Bucket.Text?.Trim() ?? "",
            ["region"] = (S3Region.SelectedItem as ComboBoxItem)?.Content as string ?? "",
            ["accessKeyId"] = S3AccessKey.Text ?? "",
            ["secretAccessKey"] = S3SecretKey.Text ?? ""
        });
        var (ok, message) = await _engine.TestS3Async();
        TestS3Result.Text = ok ? ("✓ " + message) : ("✗ " + message);
        TestS3Result.Foreground = ok
            ? Avalonia.Media.Brush.Parse("#34c759")
            : Avalonia.Media.Brush.Parse("#ff3b30");
    }

    private void ShowFooter(string text, bool isError)
    {
        TextBlock footer = this.FindControl<TextBlock>("FooterMessage");
        if (footer is not null)
        {
            footer.Text = text;
            footer.Foreground = isError
                ? Avalonia.Media.Brush.Parse("#ff3b30")
                : Avalonia.Media.Brush.Parse("#34c759");
        }
    }
}
