/*
 * Builds the four per-band compressor and gate columns of the processor view in code, and loads
 * stored processor settings from the engine into the view's controls. BuildBands creates each
 * band's sliders, value labels, gain-reduction bar, LED and collapsible gate panel, keeps
 * references in _bands and hooks every control to live apply. LoadAsync fetches three things in
 * order: processor settings, the enabled flag, then the license. Each result is applied on the UI
 * thread with _suppressLive held true around the programmatic changes. ApplyFromJson writes into
 * _bands, so it depends on BuildBands having run, and the later license step can override toggles
 * it has set.
 */
using System;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views
{
    public partial class ProcessorView : UserControl
    {
        // Compressor sliders + gate inline controls per band.

        private void BuildBands()
        {
            // Without the BandsHost grid no band controls are built, and the _bands entries are
            // left as they were.
            var host = this.FindControl<Grid>("BandsHost");
            if (host == null) return;

            // Four bands, matching the four band columns and the Math.Min(4, ...) cap in
            // ApplyFromJson; BandDefaults and _bands need at least four entries.
            for (int i = 0; i < 4; i++)
            {
                var d = BandDefaults[i];

                // Compressor sliders
                var thrS = MakeSlider(-40, 0, 1, d.Threshold);
                // TickFrequency only sets tick spacing; without IsSnapToTickEnabled a dragged
                // slider can still take values between ticks.
                var ratS = MakeSlider(1, 10, 0.5, d.Ratio);
                var attS = MakeSlider(1, 500, 1, d.Attack);
                var relS = MakeSlider(10, 2000, 10, d.Release);
                var makS = MakeSlider(-6, 12, 0.5, d.Makeup);

                // The initial label text is formatted with the invariant culture, as BindLabel
                // formats later values.
                var thrV = MakeValLabel(d.Threshold.ToString("F0", CultureInfo.InvariantCulture));
                // Ratio and makeup step in halves, so they show one decimal; the other sliders use
                // whole numbers.
                var ratV = MakeValLabel(d.Ratio.ToString("F1", CultureInfo.InvariantCulture));
                var attV = MakeValLabel(d.Attack.ToString("F0", CultureInfo.InvariantCulture));
                var relV = MakeValLabel(d.Release.ToString("F0", CultureInfo.InvariantCulture));
                var makV = MakeValLabel(d.Makeup.ToString("F1", CultureInfo.InvariantCulture));

                // BindLabel uses the same format strings as the initial labels above, so the text
                // keeps its shape after the first move.
                BindLabel(thrS, thrV, "F0");
                BindLabel(ratS, ratV, "F1");
                BindLabel(attS, attV, "F0");
                BindLabel(relS, relV, "F0");
                BindLabel(makS, makV, "F1");

                // GR bar
                var grFill = new Border { Background = Brush.Parse("#ff6d00"), Width = 0, Height = 6, HorizontalAlignment = HorizontalAlignment.Left };
                var grBg = new Border { Background = Brush.Parse("#f2f2f7"), Height = 6, ClipToBounds = true, CornerRadius = new CornerRadius(2), Child = grFill };
                // A dash stands in until a gain-reduction value is written through GrVal.
                var grVal = new TextBlock { Text = "—", FontSize = 9, Foreground = Brush.Parse("#1d1d1f"), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 28 };
                var grRow = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*,28"), Margin = new Thickness(0, 2, 0, 0) };
                var grLbl = new TextBlock { Text = "GR", FontSize = 9, Foreground = Brush.Parse("#6e6e73") };
                Grid.SetColumn(grLbl, 0); Grid.SetColumn(grBg, 1); Grid.SetColumn(grVal, 2);
                grRow.Children.Add(grLbl); grRow.Children.Add(grBg); grRow.Children.Add(grVal);

                // Gate controls (inline per band, only shown when gate enabled)
                var gThreshS = MakeSlider(-80, 0, 1, -60);
                var gRangeS = MakeSlider(-80, 0, 1, -40);
                var gAttS = MakeSlider(1, 100, 1, 1);
                var gRelS = MakeSlider(10, 1000, 10, 100);
                var gThreshV = MakeValLabel("-60"); BindLabel(gThreshS, gThreshV, "F0");
                var gRangeV = MakeValLabel("-40"); BindLabel(gRangeS, gRangeV, "F0");
                var gAttV = MakeValLabel("1"); BindLabel(gAttS, gAttV, "F0");
                var gRelV = MakeValLabel("100"); BindLabel(gRelS, gRelV, "F0");

                var gateEnabled = new ToggleSwitch { OnContent = "", OffContent = "" };
                // The panel starts hidden to match the unchecked gate toggle.
                var gateControls = new StackPanel { Spacing = 2, IsVisible = false, Margin = new Thickness(0, 2, 0, 0) };
                gateControls.Children.Add(WrapRow("G-Thr", gThreshS, gThreshV));
                gateControls.Children.Add(WrapRow("G-Rng", gRangeS, gRangeV));
                gateControls.Children.Add(WrapRow("G-Att", gAttS, gAttV));
                gateControls.Children.Add(WrapRow("G-Rel", gRelS, gRelV));

                // Visibility follows IsChecked, with null counted as off. This also fires when
                // ApplyFromJson sets IsChecked, so loaded settings show or hide the panel too.
                gateEnabled.PropertyChanged += (_, e) =>
                {
                    if (e.Property == ToggleButton.IsCheckedProperty)
                        gateControls.IsVisible = gateEnabled.IsChecked == true;
                };

                // LED dot
                var led = new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, Fill = Brush.Parse("#aeaeb2"), VerticalAlignment = VerticalAlignment.Center };

                var bandCol = new StackPanel { Spacing = 2 };
                // Columns are band name, a 4-pixel gap, LED, a stretching spacer, then the range
                // label pushed to the right.
                var hdr = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,4,Auto,*,Auto") };
                var bandLbl = new TextBlock { Text = d.Band, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#1d1d1f"), VerticalAlignment = VerticalAlignment.Center };
                var rangeLbl = new TextBlock { Text = d.Label, FontSize = 9, Foreground = Brush.Parse("#aeaeb2"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(bandLbl, 0); Grid.SetColumn(led, 2); Grid.SetColumn(rangeLbl, 4);
                hdr.Children.Add(bandLbl); hdr.Children.Add(led); hdr.Children.Add(rangeLbl);

                bandCol.Children.Add(hdr);
                bandCol.Children.Add(WrapRow("Thr", thrS, thrV));
                bandCol.Children.Add(WrapRow("Rat", ratS, ratV));
                bandCol.Children.Add(WrapRow("Att", attS, attV));
                bandCol.Children.Add(WrapRow("Rel", relS, relV));
                bandCol.Children.Add(WrapRow("Mkp", makS, makV));
                bandCol.Children.Add(grRow);
                var gateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 2, 0, 0) };
                gateRow.Children.Add(new TextBlock { Text = "Gate", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#6e6e73"), VerticalAlignment = VerticalAlignment.Center });
                gateRow.Children.Add(gateEnabled);
                bandCol.Children.Add(gateRow);
                bandCol.Children.Add(gateControls);

                // The bands go into every other column (0, 2, 4, 6). The odd columns of BandsHost
                // are the 8-pixel gaps between them.
                Grid.SetColumn(bandCol, i * 2);
                host.Children.Add(bandCol);

                // These references are the only handle on the generated controls; ApplyFromJson
                // reads and writes the band values through them by index.
                _bands[i] = new BandUi
                {
                    Threshold = thrS,
                    Ratio = ratS,
                    Attack = attS,
                    Release = relS,
                    Makeup = makS,
                    GrBar = grFill,
                    GrVal = grVal,
                    GateLed = led,
                    GateEnabled = gateEnabled,
                    GateThr = gThreshS,
                    GateRng = gRangeS,
                    GateAtt = gAttS,
                    GateRel = gRelS,
                    GateControls = gateControls
                };
                // Hook live apply to each per-band control so changes take effect
                // without having to click Design chain.
                HookLiveApply(thrS);
                HookLiveApply(ratS);
                HookLiveApply(attS);
                HookLiveApply(relS);
                HookLiveApply(makS);
                HookLiveApply(gThreshS);
                HookLiveApply(gRangeS);
                HookLiveApply(gAttS);
                HookLiveApply(gRelS);
                HookLiveApply(gateEnabled);
            }
        }

        /// <summary>
        /// Minimum and Maximum are assigned before Value in the initializer, so the starting value
        /// is set against the intended range and not the default one.
        /// </summary>
        private static Slider MakeSlider(double min, double max, double tick, double value)
        {
            return new Slider { Minimum = min, Maximum = max, TickFrequency = tick, Value = value, Height = 18 };
        }

        private static TextBlock MakeValLabel(string initial)
        {
            return new TextBlock
            {
                Text = initial,
                FontSize = 9,
                Foreground = Brush.Parse("#1d1d1f"),
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 28,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The label changes only on ValueProperty changes. The invariant culture keeps a dot as
        /// the decimal mark, so 2.5 shows as "2.5" with F1, and -12.4 shows as "-12" with F0.
        /// </summary>
        private static void BindLabel(Slider s, TextBlock l, string fmt)
        {
            s.PropertyChanged += (_, e) =>
            {
                if (e.Property == RangeBase.ValueProperty)
                    l.Text = s.Value.ToString(fmt, CultureInfo.InvariantCulture);
            };
        }

        /// <summary>
        /// The row has a 28-pixel caption, a stretching slider and a 28-pixel value column. As a
        /// side effect, it centres the slider vertically.
        /// </summary>
        private static Grid WrapRow(string label, Slider slider, TextBlock val)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("28,*,28"), Height = 22 };
            var lbl = new TextBlock { Text = label, FontSize = 9, Foreground = Brush.Parse("#6e6e73"), VerticalAlignment = VerticalAlignment.Center };
            slider.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(lbl, 0); Grid.SetColumn(slider, 1); Grid.SetColumn(val, 2);
            row.Children.Add(lbl); row.Children.Add(slider); row.Children.Add(val);
            return row;
        }

        // ─── Load settings ──────────────────────────────────────────────────────

        private async Task LoadAsync()
        {
            try
            {
                // A null response stops here, so the enabled flag and license steps are skipped
                // too.
                var resp = await _engine.GetProcessorAsync();
                if (resp == null) return;
                // Control properties must be set on the UI thread, hence the dispatch.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The finally block clears the flag even if ApplyFromJson throws, so later
                    // user edits are not left suppressed.
                    _suppressLive = true;
                    try { ApplyFromJson(resp); }
                    finally { _suppressLive = false; }
                });

                // Failures in this step are swallowed, so a bad settings read does not prevent the
                // license step.
                try
                {
                    var settings = await _engine.GetSettingsAsync();
                    var enabledValue = settings?["ProcessorEnabled"] as JsonValue;
                    // The PascalCase key is checked first, then camelCase, and true is used if
                    // neither is present. A non-boolean value throws in GetValue and lands in the
                    // empty catch.
                    bool enabled = enabledValue?.GetValue<bool>() ?? (settings?["processorEnabled"] as JsonValue)?.GetValue<bool>() ?? true;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _suppressLive = true;
                        try { SetToggle("EnabledToggle", enabled); }
                        finally { _suppressLive = false; }
                    });
                }
                catch { }

                // This runs after the settings are applied, so a missing license overrides any
                // toggle state loaded above.
                try
                {
                    var license = await _engine.GetLicenseAsync();
                    // The processor toggle needs tier "Pro" or higher and the de-clipper needs
                    // "Premium" or higher, as judged by LicenseGate.TierAtLeast. A null license
                    // throws here and is swallowed.
                    bool processorLicensed = LicenseGate.TierAtLeast(license.Tier, "Pro");
                    bool declipperLicensed = LicenseGate.TierAtLeast(license.Tier, "Premium");
                    // The result is kept for later ApplyFromJson calls, which show the de-clipper
                    // as on only when both the license and the saved setting allow it.
                    _declipperLicensed = declipperLicensed;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var en = this.FindControl<ToggleSwitch>("EnabledToggle");
                        if (en != null)
                        {
                            // An unlicensed toggle is forced off and then disabled, and a tooltip
                            // gives the reason.
                            if (!processorLicensed)
                            {
                                _suppressLive = true;
                                try { en.IsChecked = false; } finally { _suppressLive = false; }
                                en.IsEnabled = false;
                                ToolTip.SetTip(en, "Processor requires a Pro license.");
                            }
                            else
                            {
                                en.IsEnabled = true;
                                ToolTip.SetTip(en, null);
                            }
                        }
                        var dc = this.FindControl<ToggleSwitch>("DeclipToggle");
                        if (dc != null)
                        {
                            if (!declipperLicensed)
                            {
                                _suppressLive = true;
                                try { dc.IsChecked = false; } finally { _suppressLive = false; }
                                dc.IsEnabled = false;
                                ToolTip.SetTip(dc, "De-clipper requires a Premium license.");
                            }
                            else
                            {
                                // Restore the saved value when the license confirms
                                _suppressLive = true;
                                // This restores the setting ApplyFromJson read. ApplyFromJson may
                                // have shown the de-clipper off while _declipperLicensed still
                                // held its earlier value.
                                try { dc.IsChecked = _savedDeclipper; } finally { _suppressLive = false; }
                                dc.IsEnabled = true;
                                ToolTip.SetTip(dc, null);
                            }
                        }
                    });
                }
                catch { }
            }
            catch (Exception ex) { ShowFooter($"✗ {ex.Message}", true); }
        }

        private void ApplyFromJson(JsonObject p)
        {
            // It accepts either a wrapper with a "processor" object or the settings object itself.
            var s = p["processor"] as JsonObject ?? p;
            var enabledValue = p["processorEnabled"] as JsonValue;
            // A top-level processorEnabled on p wins over s.enabled, and true is used if both are
            // absent. So {"processorEnabled": false, "processor": {"enabled": true}} gives false.
            bool enabled = enabledValue?.GetValue<bool>() ?? (s["enabled"] as JsonValue)?.GetValue<bool>() ?? true;
            SetToggle("EnabledToggle", enabled);
            SetSlider("InputGain", GetTop(s, "inputGainDb", 0));
            SetSlider("TargetLufs", GetTop(s, "targetLufs", -16));
            SetSlider("OutputCeiling", GetTop(s, "outputCeilingDb", -1));
            // De-clipper toggles
            _savedDeclipper = GetTopBool(s, "declipperEnabled", true);
            // _savedDeclipper keeps the stored choice even while the toggle is shown off for lack
            // of a license.
            SetToggle("DeclipToggle", _declipperLicensed && _savedDeclipper);
            SetToggle("AgcEnabled", GetTopBool(s, "agcEnabled", true));
            SetToggle("LimEnabled", GetTopBool(s, "limiterEnabled", true));
            SetToggle("MbEnabled", GetTopBool(s, "multibandEnabled", true));
            SetSlider("AgcTarget", Get(s, "agc", "targetRmsDb", -18));
            SetSlider("AgcAttack", Get(s, "agc", "attackMs", 500));
            SetSlider("AgcRelease", Get(s, "agc", "releaseMs", 2000));
            SetSlider("AgcMaxGain", Get(s, "agc", "maxGainDb", 12));
            SetSlider("AgcMinGain", Get(s, "agc", "minGainDb", -20));
            SetSlider("AgcDrive", GetTop(s, "agcDriveDb", 0));
            SetToggle("AgcGateEnabled", (s["agc"] as JsonObject)?["gateEnabled"]?.GetValue<bool>() ?? true);
            SetSlider("AgcGateThr", Get(s, "agc", "gateThresholdDb", -50));
            SetSlider("LimThreshold", GetTop(s, "limiterThresholdDb", -1));
            SetSlider("LimLookahead", GetTop(s, "limiterLookaheadMs", 3));
            SetSlider("LimRelease", GetTop(s, "limiterReleaseMs", 100));
            SetToggle("StereoEnabled", (s["stereoEnhancer"] as JsonObject)?["enabled"]?.GetValue<bool>() ?? false);
            SetSlider("StereoWidth", Get(s, "stereoEnhancer", "width", 0.5f));
            SetSlider("StereoDiffusion", Get(s, "stereoEnhancer", "diffusion", 0.18f));
            SetSlider("StereoDepth", Get(s, "stereoEnhancer", "depth", 5));

            // Only the first four bands are read, and a band without a compressor object is
            // skipped. For the sliders, a missing key keeps the slider's current value.
            var bands = s["bands"] as JsonArray;
            if (bands != null)
                for (int i = 0; i < Math.Min(4, bands.Count); i++)
                    if (bands[i] is JsonObject bo && bo["compressor"] is JsonObject co)
                    {
                        var bu = _bands[i];
                        bu.Threshold.Value = co["thresholdDb"]?.GetValue<float>() ?? bu.Threshold.Value;
                        bu.Ratio.Value = co["ratio"]?.GetValue<float>() ?? bu.Ratio.Value;
                        bu.Attack.Value = co["attackMs"]?.GetValue<float>() ?? bu.Attack.Value;
                        bu.Release.Value = co["releaseMs"]?.GetValue<float>() ?? bu.Release.Value;
                        bu.Makeup.Value = co["makeupGainDb"]?.GetValue<float>() ?? bu.Makeup.Value;
                        // Unlike the sliders, a missing gateEnabled turns the gate off. That also
                        // hides the band's gate panel through the toggle handler.
                        bu.GateEnabled.IsChecked = co["gateEnabled"]?.GetValue<bool>() ?? false;
                        bu.GateThr.Value = co["gateThresholdDb"]?.GetValue<float>() ?? bu.GateThr.Value;
                        bu.GateRng.Value = co["gateRangeDb"]?.GetValue<float>() ?? bu.GateRng.Value;
                        bu.GateAtt.Value = co["gateAttackMs"]?.GetValue<float>() ?? bu.GateAtt.Value;
                        bu.GateRel.Value = co["gateReleaseMs"]?.GetValue<float>() ?? bu.GateRel.Value;
                    }
            // The torment badge is refreshed from the current slider, or from 50 if that slider is
            // not found.
            UpdateTormentBadge(this.FindControl<Slider>("TormentSlider")?.Value ?? 50);
        }

        private static float Get(JsonObject s, string section, string key, float fallback)
        {
            // A missing section or key falls back. For example, settings without an "agc" object
            // give AgcTarget -18.
            return (s[section] as JsonObject)?[key]?.GetValue<float>() ?? fallback;
        }
        private static float GetTop(JsonObject s, string key, float fallback)
        {
            return s[key]?.GetValue<float>() ?? fallback;
        }
        private static bool GetTopBool(JsonObject s, string key, bool fallback)
        {
            // The "as JsonValue" cast makes an object or array under the key fall back instead of
            // being read.
            return (s[key] as JsonValue)?.GetValue<bool>() ?? fallback;
        }

        // ─── Helpers ────────────────────────────────────────────────────────────

        private void SetSlider(string name, double value)
        {
            // Unknown control names are ignored silently, as they are in SetToggle.
            var s = this.FindControl<Slider>(name);
            if (s != null) s.Value = value;
        }

        private void SetToggle(string name, bool value)
        {
            var t = this.FindControl<ToggleSwitch>(name);
            if (t != null) t.IsChecked = value;
        }
    }
}
