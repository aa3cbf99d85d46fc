/*
 * Turns the processor controls into a JSON payload and sends it to the engine service in four
 * ways: an explicit save (button or Ctrl+S), a 300 ms debounced live apply after slider and toggle
 * changes, a preset-file save, and a preset-file load. BuildPayload is the single source of that
 * payload, so every path sends the same shape. Torment mode moves the sliders by interpolating
 * between adjacent Presets entries, and the _inTormentApply flag tells the live-apply path to
 * leave the Torment switch on while this happens. The level and metrics callbacks feed the output
 * meters and post metric updates to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SysaTix.Desktop.Views;

public partial class ProcessorView : UserControl
{
    /// <summary>
    /// Each call builds a fresh object by looking up controls by name. If a control is missing, its
    /// field gets the hard-coded fallback instead of failing, so the payload always has the full
    /// shape.
    /// </summary>
    private JsonObject BuildPayload()
    {
        // Assumes _bands holds at least four entries. Entry i is paired with the i-th crossover
        // pair; for example i = 1 gives 200 to 2000 Hz. The first band's low edge and the last
        // band's high edge are sent as 0.
        var bands = new JsonArray();
        // Crossover splits [0–200, 200–2k, 2k–8k, 8k+].
        for (var i = 0; i < 4; i++)
        {
            var ui = _bands[i];
            // The compressor's "enabled" is always sent as true. An indeterminate gate checkbox
            // (null) is sent as false.
            bands.Add(new JsonObject
            {
                ["crossoverLowHz"] = new[] { 0, 200, 2000, 8000 }[i],
                ["crossoverHighHz"] = new[] { 200, 2000, 8000, 0 }[i],
                ["compressor"] = new JsonObject
                {
                    ["thresholdDb"] = ui.Threshold.Value,
                    ["ratio"] = ui.Ratio.Value,
                    ["attackMs"] = ui.Attack.Value,
                    ["releaseMs"] = ui.Release.Value,
                    ["makeupGainDb"] = ui.Makeup.Value,
                    ["enabled"] = true,
                    ["gateEnabled"] = ui.GateEnabled.IsChecked ?? false,
                    ["gateThresholdDb"] = ui.GateThr.Value,
                    ["gateRangeDb"] = ui.GateRng.Value,
                    ["gateAttackMs"] = ui.GateAtt.Value,
                    ["gateReleaseMs"] = ui.GateRel.Value,
                },
            });
        }
        // The declipper field has a side effect. When licensed, the toggle's value (null counts as
        // true) is stored in _savedDeclipper and sent. When not licensed, the toggle is ignored
        // and the last stored value is sent.
        return new JsonObject
        {
            ["inputGainDb"] = this.FindControl<Slider>("InputGain")?.Value ?? 0,
            ["targetLufs"]  = this.FindControl<Slider>("TargetLufs")?.Value ?? -16,
            ["outputCeilingDb"] = this.FindControl<Slider>("OutputCeiling")?.Value ?? -1,
            ["declipperEnabled"] = _declipperLicensed
                ? (_savedDeclipper = (this.FindControl<ToggleSwitch>("DeclipToggle")?.IsChecked) ?? true)
                : _savedDeclipper,
            ["agcEnabled"]        = (this.FindControl<ToggleSwitch>("AgcEnabled")    ?.IsChecked) ?? true,
            ["limiterEnabled"]    = (this.FindControl<ToggleSwitch>("LimEnabled")    ?.IsChecked) ?? true,
            ["multibandEnabled"]  = (this.FindControl<ToggleSwitch>("MbEnabled")     ?.IsChecked) ?? true,
            ["agcDriveDb"]        = this.FindControl<Slider>("AgcDrive")?.Value ?? 0,
            ["agc"] = new JsonObject
            {
                ["targetRmsDb"]  = this.FindControl<Slider>("AgcTarget")  ?.Value ?? -18,
                ["attackMs"]     = this.FindControl<Slider>("AgcAttack")  ?.Value ?? 500,
                ["releaseMs"]    = this.FindControl<Slider>("AgcRelease") ?.Value ?? 2000,
                ["maxGainDb"]    = this.FindControl<Slider>("AgcMaxGain") ?.Value ?? 12,
                ["minGainDb"]    = this.FindControl<Slider>("AgcMinGain") ?.Value ?? -20,
                ["enabled"]      = (this.FindControl<ToggleSwitch>("AgcEnabled")     ?.IsChecked) ?? true,
                ["gateEnabled"]  = (this.FindControl<ToggleSwitch>("AgcGateEnabled") ?.IsChecked) ?? true,
                ["gateThresholdDb"] = this.FindControl<Slider>("AgcGateThr") ?.Value ?? -50,
            },
            ["bands"] = bands,
            ["stereoEnhancer"] = new JsonObject
            {
                ["enabled"]   = (this.FindControl<ToggleSwitch>("StereoEnabled")  ?.IsChecked) ?? false,
                ["width"]     = this.FindControl<Slider>("StereoWidth")     ?.Value ?? 0.5,
                ["diffusion"] = this.FindControl<Slider>("StereoDiffusion") ?.Value ?? 0.18,
                ["depth"]     = this.FindControl<Slider>("StereoDepth")     ?.Value ?? 5,
            },
            ["limiterThresholdDb"]  = this.FindControl<Slider>("LimThreshold")  ?.Value ?? -1,
            ["limiterLookaheadMs"]  = this.FindControl<Slider>("LimLookahead")  ?.Value ?? 3,
            ["limiterReleaseMs"]    = this.FindControl<Slider>("LimRelease")    ?.Value ?? 100,
        };
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag only checks that Control is present, so Ctrl+Shift+S also triggers a save.
        if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Reuses the save-button path, so the PUT, the enabled PATCH and the footer message
            // are identical.
            OnSaveClicked(this, new RoutedEventArgs());
            // Marks the key as handled so the shortcut does not also reach other handlers.
            e.Handled = true;
        }
    }

    private async void OnSavePresetClicked(object? sender, RoutedEventArgs e)
    {
        // This is an async void handler, so every failure has to be caught here and shown in the
        // footer rather than thrown.
        try
        {
            var top = TopLevel.GetTopLevel(this);
            // A view that is not attached to a top-level has no storage provider, so the save is
            // skipped silently.
            if (top == null) return;
            var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save processor preset",
                SuggestedFileName = "processor-preset.json",
                DefaultExtension = "json",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Processor preset")
                    {
                        Patterns = new[] { "*.json" },
                    },
                },
            });
            // A null file means the picker was cancelled; nothing is written and no message is
            // shown.
            if (file == null) return;

            await using var stream = await file.OpenWriteAsync();
            var preset = await BuildPresetEnvelopeAsync();
            // Writes the envelope as indented UTF-8 JSON text.
            var bytes = Encoding.UTF8.GetBytes(preset.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            await stream.WriteAsync(bytes);
            ShowFooter("✓ Preset saved", isError: false);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Build a v2-schema preset envelope: processor settings + the
    /// server's current per-codec pre-encode defaults.
    /// </summary>
    private async Task<JsonObject> BuildPresetEnvelopeAsync()
    {
        // The schema marker and the processor block are always present. The pre-encode block is
        // added only if the server provides it.
        var envelope = new JsonObject
        {
            ["schema"] = "sysatix-preset/v2",
            ["processor"] = BuildPayload(),
        };
        // The catch-all here also covers errors other than connection failures; the preset is
        // still saved without that field.
        try
        {
            var preEncode = await _engine.GetPreEncodeDefaultsAsync();
            // A null result leaves out the "preEncodeByCodec" key rather than writing a JSON null.
            if (preEncode != null) envelope["preEncodeByCodec"] = preEncode;
        }
        catch
        {
            // Server unreachable — drop the field. The
            // loader handles its absence the same as a v1 preset.
        }
        return envelope;
    }

    private async void OnLoadPresetClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            var picks = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Load processor preset",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Processor preset")
                    {
                        Patterns = new[] { "*.json" },
                    },
                },
            });
            // A cancelled picker returns an empty list, so the load ends without a message.
            if (picks.Count == 0) return;

            await using var read = await picks[0].OpenReadAsync();
            using var sr = new StreamReader(read);
            var json = await sr.ReadToEndAsync();

            // Text that is not valid JSON throws and is reported by the outer catch. Valid JSON
            // that is an array or a primitive gives null and gets its own message.
            var parsed = JsonNode.Parse(json) as JsonObject;
            if (parsed == null)
            {
                ShowFooter("✗ File isn't a JSON object", isError: true);
                return;
            }
            // Accept either a full preset envelope { schema, processor }
            // or a bare processor block — flexible for both pre-envelope
            // exports and any custom config we want to inject from disk.
            var processor = parsed["processor"] as JsonObject ?? parsed;

            // The processor block is sent exactly as read from the file, with no local validation
            // of fields.
            var resp = await _engine.PutProcessorAsync(processor);
            // On an HTTP failure, pre-encode settings are not applied and LoadAsync is not called.
            if (!resp.IsSuccessStatusCode)
            {
                ShowFooter($"✗ Apply failed: HTTP {(int)resp.StatusCode}", isError: true);
                return;
            }

            // v2: also restore per-codec pre-encode settings if the
            // preset carries them. v1 presets skip this entirely.
            if (parsed["preEncodeByCodec"] is JsonObject pe)
            {
                try
                {
                    // Round-tripping through text produces a parentless copy of pe, which is still
                    // attached to parsed. A node that already has a parent cannot be added to
                    // another JSON tree.
                    var peClone = JsonNode.Parse(pe.ToJsonString()) as JsonObject;
                    if (peClone != null) await _engine.ApplyPreEncodeAsync(peClone);
                }
                catch { /* preset's v2 block was malformed; processor still applied */ }
            }

            // LoadAsync runs only after a successful processor PUT, whether or not the pre-encode
            // step succeeded.
            await LoadAsync();
            ShowFooter($"✓ \"{picks[0].Name}\" loaded", isError: false);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ {ex.Message}", isError: true);
        }
    }

    private async void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The PUT is awaited first. The ProcessorEnabled PATCH then runs whatever the PUT
            // status was.
            var resp = await _engine.PutProcessorAsync(BuildPayload());
            var enabled = (this.FindControl<ToggleSwitch>("EnabledToggle")?.IsChecked) ?? true;
            await _engine.PatchSettingsAsync(new JsonObject { ["ProcessorEnabled"] = enabled });
            // The footer reflects only the PUT status; the PATCH response is not checked. An
            // exception from either call goes to the catch below.
            ShowFooter(resp.IsSuccessStatusCode ? "✓ Processor saved" : $"✗ Save failed: HTTP {(int)resp.StatusCode}",
                       isError: !resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ {ex.Message}", isError: true);
        }
    }

    // ── Live-apply (debounced) ────────────────────────────────────────────

    /// <summary>Coalesce slider drags into a single PUT every 300 ms.</summary>
    private void ScheduleLiveApply()
    {
        // While _suppressLive is set, changes schedule no PUT at all.
        if (_suppressLive) return;
        // Any manual slider drag breaks the Torment sweep — switch it
        // off so the slider value isn't overwritten.
        if (!_inTormentApply)
        {
            var torment = this.FindControl<ToggleSwitch>("TormentEnabled");
            if (torment != null && torment.IsChecked == true) torment.IsChecked = false;
        }
        // Disposing the pending timer restarts the 300 ms window, so only the last change in a
        // burst fires. For example, changes at 0, 100 and 250 ms give one PUT at about 550 ms.
        _liveApplyTimer?.Dispose();
        // Passing Timeout.Infinite as the period makes this a one-shot timer.
        _liveApplyTimer = new Timer(_ =>
        {
            // Timer callbacks run on a pool thread. BuildPayload reads controls, so the work is
            // posted to the UI thread.
            Dispatcher.UIThread.Post(async () =>
            {
                // A failed PUT is dropped; the next slider or toggle change schedules a new
                // attempt.
                try { await _engine.PutProcessorAsync(BuildPayload()); }
                catch { /* swallow — live-apply retries on next change */ }
            });
        }, null, 300, Timeout.Infinite);
    }

    /// <summary>
    /// Any change to Value schedules a live apply, including changes made in code by Torment.
    /// </summary>
    private void HookLiveApply(Slider s) =>
        s.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty) ScheduleLiveApply();
        };

    /// <summary>
    /// Only IsChecked changes schedule an apply; other property changes on the switch are ignored.
    /// </summary>
    private void HookLiveApply(ToggleSwitch t) =>
        t.PropertyChanged += (_, e) =>
        {
            if (e.Property == ToggleSwitch.IsCheckedProperty) ScheduleLiveApply();
        };

    // ── Torment Mode (sinusoidal "stress test") ────────────────────────────────

    /// <summary>
    /// Map the Torment sinusoid (0–100) onto the sliders.
    /// Torment runs Very Gentle (0) → Insane (100) through six equal
    /// 16.67-point segments, linearly interpolated between adjacent
    /// *Presets entries — so every move is a small step and there are
    /// no hard edges.
    /// </summary>
    private void ApplyTorment(double t)
    {
        // The badge follows t even while Torment is switched off; only the slider writes are
        // gated.
        UpdateTormentBadge(t);
        var torment = this.FindControl<ToggleSwitch>("TormentEnabled");
        // The sweep does nothing unless the switch is explicitly on; null counts as off.
        if (torment == null || torment.IsChecked != true) return;
        _inTormentApply = true; // SetSlider's ScheduleLiveApply is gated off this so the built-in preset applies
        // The finally block clears the flag even if a slider write throws, so later manual drags
        // can still switch Torment off.
        try { ApplyTormentInner(t); }
        finally { _inTormentApply = false; }
    }

    /// <summary>
    /// Expects t from 0 to 100, and Presets must have seven entries (indices 0 to 6). For example,
    /// t = 25 gives lo = 1 and alpha = 0.5; t = 100 is capped to lo = 5 with alpha = 1, which lands
    /// exactly on Presets[6].
    /// </summary>
    private void ApplyTormentInner(double t)
    {
        const double segWidth = 100.0 / 6.0; // 16.67 points per preset
        var lo = (int)Math.Min(5, Math.Floor(t / segWidth));
        var hi = lo + 1;
        var alpha = Math.Clamp((t - lo * segWidth) / segWidth, 0, 1);
        // Linear interpolation between the two float preset values, with the result as a double;
        // alpha 0 returns a, alpha 1 returns b.
        double Lp(float a, float b) => a + (b - a) * alpha;
        var pLo = Presets[lo];
        var pHi = Presets[hi];

        SetSlider("TargetLufs",    Lp(pLo.TargetLufs, pHi.TargetLufs));
        SetSlider("OutputCeiling", Lp(pLo.OutputCeiling, pHi.OutputCeiling));

        SetSlider("AgcTarget",  Lp(pLo.AgcTargetRms, pHi.AgcTargetRms));
        SetSlider("AgcAttack",  Lp(pLo.AgcAttack, pHi.AgcAttack));
        SetSlider("AgcRelease", Lp(pLo.AgcRelease, pHi.AgcRelease));
        SetSlider("AgcMaxGain", Lp(pLo.AgcMaxGain, pHi.AgcMaxGain));
        SetSlider("AgcMinGain", Lp(pLo.AgcMinGain, pHi.AgcMinGain));
        SetSlider("AgcDrive",   Lp(pLo.AgcDrive, pHi.AgcDrive));

        SetSlider("LimThreshold", Lp(pLo.LimThreshold, pHi.LimThreshold));
        SetSlider("LimLookahead", Lp(pLo.LimLookahead, pHi.LimLookahead));

        SetSlider("StereoWidth",     Lp(pLo.StereoWidth, pHi.StereoWidth));
        SetSlider("StereoDiffusion", Lp(pLo.StereoDiffusion, pHi.StereoDiffusion));
        SetSlider("StereoDepth",     Lp(pLo.StereoDepth, pHi.StereoDepth));

        // Binary toggles switch on at fixed sweep positions.
        SetToggle("AgcEnabled",    t >= 12);
        SetToggle("StereoEnabled", t >= 28);
        // DeclipE / Limiter stay untouched (intentionally).
    }

    /// <summary>
    /// Name + color the Torment badge and description for the current
    /// sinusoid position. Windows are centered on the segment
    /// boundaries (0, 16.7, …, 100), so the name ticks over halfway
    /// between adjacent presets.
    /// </summary>
    private void UpdateTormentBadge(double t)
    {
        // Rounds to the nearest index from 0 to 6, so SinColors, SinNames and SinDescs need seven
        // entries each. Math.Round rounds halves to even; for example, t = 25 gives 1.5, which
        // becomes index 2.
        var idx = (int)Math.Min(6, Math.Round(t / (100.0 / 6.0)));
        var badge = this.FindControl<TextBlock>("TormentBadgeText");
        var chip  = this.FindControl<Border>("TormentBadge");
        var desc  = this.FindControl<TextBlock>("TormentDesc");
        // Color.Parse throws if the entry is not a valid color string.
        var c     = Color.Parse(SinColors[idx]);
        if (badge != null) { badge.Text = SinNames[idx]; badge.Foreground = new SolidColorBrush(c); }
        if (chip  != null)
        {
            // The chip uses the same color at 13% opacity for the fill and 33% for the border.
            chip.Background  = new SolidColorBrush(c, 0.13);
            chip.BorderBrush = new SolidColorBrush(c, 0.33);
        }
        if (desc  != null) { desc.Text = SinDescs[idx]; desc.Foreground = new SolidColorBrush(c); }
    }

    // ── Audio level callback ────────────────────────────────────────────────────

    private void OnAudioLevels(float outL, float outR, float _, float __)
    {
        // Only the output pair feeds the meters; the two other level arguments are ignored.
        _meterOutL.Sample(outL);
        _meterOutR.Sample(outR);
    }

    // ── Processor metrics callback ──────────────────────────────────────────────

    private void OnProcessorMetrics(ProcessorMetricsDto m)
    {
        // Hub callbacks arrive off the UI thread; ApplyMetrics writes controls.
        Dispatcher.UIThread.Post(() => ApplyMetrics(m));
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private void SetLufsBar(string barName, string valName, float lufs)
    {
        var bar = this.FindControl<Border>(barName);
        var val = this.FindControl<TextBlock>(valName);
        if (bar != null)
        {
            // For example, -25 LUFS fills half the track, and anything at or below -50 gives an
            // empty bar.
            double w = Math.Clamp((lufs + 50f) / 50.0, 0, 1); // -50 to 0 LUFS = 0 to 1
            bar.Width = w * GetTrackWidth(bar);
            // The bar is red at -10 or above, green from -18 up to -10, and blue below -18, which
            // includes NaN because every comparison with NaN is false.
            bar.Background = Brush.Parse(lufs >= -10 ? "#ff3b30" : lufs >= -18 ? "#34c759" : "#007aff");
        }
        // NaN or values at or below -70 are shown as a dash; anything else is shown with one
        // decimal.
        if (val != null) val.Text = float.IsNaN(lufs) || lufs <= -70f ? "—" : lufs.ToString("F1");
    }

    private static double GetTrackWidth(Visual v)
    {
        // The track is assumed to be a parent Border. Before layout its Bounds width is 0, which
        // leaves the bar at zero width.
        if (v is Border b && b.Parent is Border parent) return parent.Bounds.Width;
        // Any other nesting falls back to a fixed width of 100.
        return 100;
    }

    private void ShowFooter(string text, bool isError)
    {
        var msg = this.FindControl<TextBlock>("FooterMessage");
        // Without a FooterMessage control, the message is dropped silently.
        if (msg == null) return;
        msg.Text = text;
        // Uses the same red and green as the LUFS bar's loud and target ranges.
        msg.Foreground = isError ? Brush.Parse("#ff3b30") : Brush.Parse("#34c759");
    }
}
