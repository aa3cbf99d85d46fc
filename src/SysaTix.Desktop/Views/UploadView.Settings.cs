/*
 * Loads engine status JSON into the settings controls, saves the S3 and GPIO settings back as one
 * settings patch, runs an S3 credential test, and gates codec changes on license tier.
 * PopulateFromStatus fills the S3 fields and hands off to PopulateStreamSettingsFromStatus, which
 * raises _suppressStreamApply while it sets the stream controls and then records _lastCodecTag as
 * the baseline for the codec gate. SaveAsync reads the same controls back, and TestS3Handler saves
 * first so the test runs on the stored values. The codec gate uses a sequence counter so that only
 * the newest pending check can accept or revert a selection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SysaTix.Desktop.Services;
using System.Text.Json.Nodes;

namespace SysaTix.Desktop.Views;

public partial class UploadView : UserControl
{
    // Gate changing to a codec that needs a higher license tier on entitlement.
    private async Task<bool> ApplyCodecTierGateAsync(ComboBox codecCombo)
    {
        // While populate code is setting controls, the selection is accepted without a license
        // check and _lastCodecTag is left alone, because populate records the baseline itself.
        if (_suppressStreamApply) return true;
        // Each call takes a new number; if another selection arrives during the tier fetch, the
        // older call fails the check after the await and returns false without reverting or
        // showing a notice.
        var seq = ++_codecGateSeq;
        var selTag = (codecCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "mp3";

        // No-op (re-render / same codec): don't re-gate and don't clobber the last-good value.
        if (string.Equals(selTag, _lastCodecTag, StringComparison.OrdinalIgnoreCase)) return true;

        // A null result means the codec needs no tier, so it is accepted and becomes the new
        // baseline at once.
        var required = LicenseGate.RequiredTierForCodec(selTag);
        if (required is null) { _lastCodecTag = selTag; return true; }    // no tier required

        // A null tier means it could not be read; this is handled apart from an insufficient tier.
        var tier = await LicenseGate.FetchTierOrWarnAsync(_engine, null);
        if (seq != _codecGateSeq) return false;   // superseded
        if (tier is null)
        {
            // RevertCodec is called before the notice is awaited, so the combo is handled even if
            // no Window is found.
            RevertCodec(codecCombo);
            if (TopLevel.GetTopLevel(this) is Window w0)
                await LicenseGate.ShowNoticeAsync(w0, "Couldn't Verify License",
                    "The license tier couldn't be read from the engine. Check that the service is running and try again.");
            return false;
        }
        // Only here, when the fetched tier meets the required one, does the selection become the
        // new _lastCodecTag.
        if (LicenseGate.TierAtLeast(tier, required.Tier))
        {
            _lastCodecTag = selTag;
            return true;   // entitled — keep the change
        }
        RevertCodec(codecCombo);
        if (TopLevel.GetTopLevel(this) is Window w)
            await LicenseGate.ShowUpgradeAsync(w, required.Title, required.Message, required.Tier);
        return false;
    }

    private void ApplyGpioComPorts(System.Collections.Generic.List<string> ports)
    {
        var combo = this.FindControl<ComboBox>("GpioComCombo");
        if (combo is null) return;

        // Preserve user's selection across the rebuild so they don't lose their place when
        // the ports are re-enumerated.
        var prevTag = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        // Clearing the items drops the selection, so it is restored by tag afterwards.
        combo.Items.Clear();
        foreach (var p in ports)
            combo.Items.Add(new ComboBoxItem { Tag = p, Content = p });
        // If the previous port is absent from the new list, no matching item is selected.
        if (!string.IsNullOrEmpty(prevTag))
        {
            foreach (var item in combo.Items.OfType<ComboBoxItem>())
                if ((string?)item.Tag == prevTag) { combo.SelectedItem = item; break; }
        }
    }

    /// <summary>
    /// Missing keys fall back to defaults: empty text, region "us-east-1", and upload enabled.
    /// </summary>
    private void PopulateFromStatus(JsonObject s)
    {
        SetText("S3Bucket", s["s3Bucket"]?.GetValue<string>() ?? "");
        SetSelectedTag("S3Region", s["s3Region"]?.GetValue<string>() ?? "us-east-1");
        SetText("S3AccessKey", s["s3AccessKey"]?.GetValue<string>() ?? "");
        SetText("S3SecretKey", s["s3SecretKey"]?.GetValue<string>() ?? "");
        // Upload toggle. Default ON.
        var s3On = (s["s3Enabled"] as JsonValue)?.GetValue<bool>() ?? true;
        var toggle = this.FindControl<ToggleSwitch>("S3Enabled");
        if (toggle != null) toggle.IsChecked = s3On;
        SetText("StationIdInput", s["station"]?.GetValue<string>() ?? "");
        PopulateStreamSettingsFromStatus(s);
    }

    // Codec / bitrate / watchdog threshold fields and GPIO automation config.
    private void PopulateStreamSettingsFromStatus(JsonObject s)
    {
        // The flag must be set before the codec combo changes, or the selection handler would run
        // the license gate on loaded values.
        _suppressStreamApply = true;
        try
        {
            var codec = s["codec"]?.GetValue<string>() ?? "aac";
            SetSelectedTag("CodecCombo", codec);
            // The baseline is read back from the combo, not taken from the status value, so a
            // codec with no matching item leaves whatever is selected, or "mp3" if nothing is.
            _lastCodecTag = (this.FindControl<ComboBox>("CodecCombo")?.SelectedItem as ComboBoxItem)?.Tag as string ?? "mp3";
            SetComboText("BitrateCombo", s["bitrate"]?.GetValue<string>() ?? "48k");

            if (this.FindControl<NumericUpDown>("TokenDelayInput") is { } tdi)
                tdi.Value = (decimal)(s["tokenDelayMs"]?.GetValue<double?>() ?? 0);
            if (this.FindControl<ToggleSwitch>("WatchdogToggle") is { } wdToggle)
                wdToggle.IsChecked = (s["watchdogEnabled"] as JsonValue)?.GetValue<bool>() ?? true;
            if (this.FindControl<NumericUpDown>("WdLeftInput") is { } wdLeft)
                wdLeft.Value = (decimal)(s["watchdogThresholdLeftSeconds"]?.GetValue<double?>() ?? 1.0);
            if (this.FindControl<NumericUpDown>("WdRightInput") is { } wdRight)
                wdRight.Value = (decimal)(s["watchdogThresholdRightSeconds"]?.GetValue<double?>() ?? 1.0);
        }
        finally
        {
            // Clearing in finally keeps the gate working even if a GetValue call throws on an
            // unexpected JSON type.
            _suppressStreamApply = false;
        }

        // GPIO automation config.
        var gpio = s["gpio"] as JsonObject;
        var gEnabledToggle = this.FindControl<ToggleSwitch>("GpioEnabled");
        if (gEnabledToggle != null)
            gEnabledToggle.IsChecked = (gpio?["enabled"] as JsonValue)?.GetValue<bool>() ?? false;
        var gBody = this.FindControl<StackPanel>("GpioBody");
        // The body is hidden when the toggle is missing or unchecked.
        if (gBody != null) gBody.IsVisible = gEnabledToggle?.IsChecked ?? false;
        SetSelectedTag("GpioModeCombo",   gpio?["mode"]?.GetValue<string>() ?? "Momentary");
        // bool.ToString gives "True" or "False", matching the tags that SaveAsync compares
        // case-insensitively; a missing value selects "True".
        SetSelectedTag("GpioActiveCombo", (gpio?["activeHigh"] as JsonValue)?.GetValue<bool>().ToString() ?? "True");
        if (this.FindControl<NumericUpDown>("GpioDebounceInput") is { } gDeb)
            gDeb.Value = (gpio?["debounceMs"] as JsonValue)?.GetValue<int>() ?? 50;
        // Rescan the port list and select the engine's saved port.
        _ = ScanComPortsAndSelectAsync((gpio?["comPort"] as JsonValue)?.GetValue<string>());
        // Populate pin lists.
        _gpioOnPins.Clear(); _gpioOffPins.Clear();
        // A missing array counts as empty, and entries that are not JSON values are skipped; a
        // non-integer value makes GetValue throw.
        var onArr  = gpio?["onPins"]  as JsonArray ?? new JsonArray();
        foreach (var n in onArr)  if (n is JsonValue jv) _gpioOnPins.Add(new GpioPinRow(jv.GetValue<int>()));
        var offArr = gpio?["offPins"] as JsonArray ?? new JsonArray();
        foreach (var n in offArr) if (n is JsonValue jv) _gpioOffPins.Add(new GpioPinRow(jv.GetValue<int>()));
        // Labels are refreshed after the mode combo and pin lists are set, so they reflect the
        // loaded mode.
        UpdateGpioModeLabels();
    }

    // Saves the S3 upload settings (bucket, region, keys, enabled, station id) together with
    // the GPIO automation config.
    private async Task<bool> SaveAsync()
    {
        // Any exception, from reading controls or from the request, is shown in the footer and
        // returns false.
        try
        {
            var bucket  = this.FindControl<TextBox>("S3Bucket")?.Text?.Trim() ?? "";
            var region  = (this.FindControl<ComboBox>("S3Region")?.SelectedItem as ComboBoxItem)?.Tag as string ?? "us-east-1";
            var key     = this.FindControl<TextBox>("S3AccessKey")?.Text?.Trim() ?? "";
            // The secret is not trimmed, unlike the access key.
            var secret  = this.FindControl<TextBox>("S3SecretKey")?.Text ?? "";
            var en      = this.FindControl<ToggleSwitch>("S3Enabled")?.IsChecked ?? true;
            var station = this.FindControl<TextBox>("StationIdInput")?.Text?.Trim() ?? "";
            // An empty bucket or access key is sent as JSON null, while an empty station is sent
            // as an empty string.
            var patch = new JsonObject
            {
                ["s3Bucket"]    = (string.IsNullOrEmpty(bucket)  ? null : bucket),
                ["s3Region"]    = region,
                ["s3AccessKey"] = (string.IsNullOrEmpty(key) ? null : key),
                ["s3Enabled"]   = en,
                ["station"]     = station,
            };
            // Only include secret if the user actually typed one (engine sends "***REDACTED***"
            // on read and expects the real value back on write; never overwrite the real key
            // with the placeholder).
            if (!string.IsNullOrEmpty(secret) && secret != "***REDACTED***")
                patch["s3SecretKey"] = secret;

            var gMode  = (this.FindControl<ComboBox>("GpioModeCombo")?.SelectedItem   as ComboBoxItem)?.Tag as string ?? "Momentary";
            var gHigh  = (this.FindControl<ComboBox>("GpioActiveCombo")?.SelectedItem as ComboBoxItem)?.Tag as string ?? "True";
            // With no port selected this is null, and comPort is sent as null.
            var gPort  = (this.FindControl<ComboBox>("GpioComCombo")?.SelectedItem    as ComboBoxItem)?.Tag as string;
            var gOn    = new JsonArray(); foreach (var p in _gpioOnPins)  gOn.Add(p.Pin);
            var gOff   = new JsonArray(); foreach (var p in _gpioOffPins) gOff.Add(p.Pin);

            // The debounce decimal is truncated by the int cast, so 50.9 becomes 50; a missing
            // control sends 50.
            patch["gpio"] = new JsonObject
            {
                ["enabled"]     = this.FindControl<ToggleSwitch>("GpioEnabled")?.IsChecked ?? false,
                ["comPort"]     = (string.IsNullOrEmpty(gPort) ? null : gPort),
                ["mode"]        = gMode,
                ["activeHigh"]  = string.Equals(gHigh, "True", StringComparison.OrdinalIgnoreCase),
                ["debounceMs"]  = (int)(this.FindControl<NumericUpDown>("GpioDebounceInput")?.Value ?? 50),
                ["onPins"]      = gOn,
                ["offPins"]     = gOff,
            };

            var resp = await _engine.PatchSettingsAsync(patch);
            // Example: a 400 response shows "✗ Save failed: HTTP 400" and flags the footer as an
            // error.
            ShowFooter(resp.IsSuccessStatusCode ? "✓ Saved" : $"✗ Save failed: HTTP {(int)resp.StatusCode}",
                       !resp.IsSuccessStatusCode);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) { ShowFooter("✗ " + ex.Message, true); return false; }
    }

    /// <summary>
    /// As an async void handler, errors are caught here and shown in the result text.
    /// </summary>
    private async void TestS3Handler(object? sender, RoutedEventArgs e)
    {
        var result = this.FindControl<TextBlock>("TestS3Result");
        if (result != null) { result.Text = "Testing…"; result.Foreground = Brush.Parse("#aeaeb2"); }
        try
        {
            // A failed save stops the test, so credentials are never tested unless they were
            // stored first.
            if (!await SaveAsync()) { if (result != null) { result.Text = "✗ Couldn't save settings, so nothing was tested."; result.Foreground = Brush.Parse("#ff3b30"); } return; }
            var resp = await _engine.TestS3Async();
            if (result != null)
            {
                var body = await resp.Content.ReadAsStringAsync();
                bool ok = false; string? err = null;
                try
                {
                    // A body that is not valid JSON is shown as the error text instead.
                    var node = System.Text.Json.Nodes.JsonNode.Parse(body);
                    ok  = (node?["ok"] as System.Text.Json.Nodes.JsonValue)?.GetValue<bool>() ?? false;
                    err = node?["error"]?.GetValue<string?>();
                }
                catch { err = body; }
                // Both HTTP success and "ok": true are needed; a 200 with ok false shows the
                // engine's error, or "HTTP 200" if it gave none.
                if (resp.IsSuccessStatusCode && ok)
                { result.Text = "✓ Credentials valid"; result.Foreground = Brush.Parse("#34c759"); }
                else
                { result.Text = "✗ " + (err ?? $"HTTP {(int)resp.StatusCode}"); result.Foreground = Brush.Parse("#ff3b30"); }
            }
        }
        catch (Exception ex) { if (result != null) { result.Text = "✗ " + ex.Message; result.Foreground = Brush.Parse("#ff3b30"); } }
    }
}
