/*
 * Gives the user an audio-processor control panel: named sliders and toggles are found in the
 * markup, each slider's text label is kept in step with its value, and changes go to the engine
 * client. The master enable toggle sends its own ProcessorEnabled patch unless _suppressLive is
 * set. Four peak meters are fed by engine level events and redrawn by a dispatcher timer about
 * thirty times a second. Loaded subscribes the engine events, starts the timer and then loads
 * settings; Unloaded stops the timer and unsubscribes, so meters update only while the view is
 * attached.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class ProcessorView : UserControl
{
    private readonly EngineClient _engine;
    private readonly PeakMeter _meterInL = new();
    private readonly PeakMeter _meterInR = new();
    private readonly PeakMeter _meterOutL = new();
    private readonly PeakMeter _meterOutR = new();
    /// <summary>
    /// Fixed at four slots; the constructor fills them through BuildBands.
    /// </summary>
    private readonly BandUi[] _bands = new BandUi[4];
    private bool _inTormentApply;
    private bool _declipperLicensed = true;
    private bool _savedDeclipper = true;

    public ProcessorView(EngineClient engine)
    {
        InitializeComponent();
        _engine = engine;

        // Torment master slider → bulk apply (see ApplyTorment).
        var torment = this.FindControl<Slider>("TormentSlider");
        if (torment != null)
            torment.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property (size, focus, style), so only Value
                // changes reach ApplyTorment.
                if (e.Property == RangeBase.ValueProperty) ApplyTorment(torment.Value);
            };

        // Update numeric labels as sliders move.
        WireLabel("InputGain", "InputGainVal", "F1", "");
        WireLabel("TargetLufs", "TargetLufsVal", "F1", "");
        WireLabel("OutputCeiling", "OutputCeilingVal", "F1", "");
        WireLabel("AgcTarget", "AgcTargetVal", "F1", "");
        WireLabel("AgcAttack", "AgcAttackVal", "F0", "");
        WireLabel("AgcRelease", "AgcReleaseVal", "F0", "");
        WireLabel("AgcMaxGain", "AgcMaxGainVal", "F0", "");
        WireLabel("AgcMinGain", "AgcMinGainVal", "F0", "");
        WireLabel("AgcDrive", "AgcDriveVal", "F1", "");
        WireLabel("AgcGateThr", "AgcGateThrVal", "F0", "");
        WireLabel("LimThreshold", "LimThresholdVal", "F1", "");
        WireLabel("LimLookahead", "LimLookaheadVal", "F1", "");
        WireLabel("LimRelease", "LimReleaseVal", "F0", "");
        WirePctLabel("StereoWidth", "StereoWidthVal");
        WirePctLabel("StereoDiffusion", "StereoDiffusionVal");
        WireLabel("StereoDepth", "StereoDepthVal", "F1", " ms");

        // The same slider names as the label wiring above, so each labelled slider also sends its
        // changes live.
        foreach (var slider in new[] {
            "InputGain", "TargetLufs", "OutputCeiling",
            "AgcTarget", "AgcAttack", "AgcRelease", "AgcMaxGain", "AgcMinGain", "AgcDrive", "AgcGateThr",
            "LimThreshold", "LimLookahead", "LimRelease",
            "StereoWidth", "StereoDiffusion", "StereoDepth" })
        {
            var s = this.FindControl<Slider>(slider);
            if (s != null) HookLiveApply(s);
        }
        foreach (var t in new[] { "DeclipToggle", "AgcEnabled", "AgcGateEnabled", "LimEnabled", "MbEnabled", "StereoEnabled" })
        {
            var toggle = this.FindControl<ToggleSwitch>(t);
            if (toggle != null) HookLiveApply(toggle);
        }

        // Master processor enable is wired separately.
        var enabledToggle = this.FindControl<ToggleSwitch>("EnabledToggle");
        if (enabledToggle != null)
            enabledToggle.PropertyChanged += async (_, e) =>
            {
                if (_suppressLive) return;
                if (e.Property != ToggleButton.IsCheckedProperty) return;
                try
                {
                    await _engine.PatchSettingsAsync(new JsonObject
                    {
                        ["ProcessorEnabled"] = enabledToggle.IsChecked ?? true,
                    });
                }
                catch { /* best-effort */ }
            };

        BuildBands();
        // Tunnel routing lets the view see key presses before the focused child control (such as a
        // slider) handles them.
        AddHandler(KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The meter timer starts before settings load, so meters draw even if loading is slow or
        // fails. The engine events are subscribed on every load, as Unloaded removes them.
        Loaded += async (_, _) =>
        {
            _engine.AudioLevels += OnAudioLevels;
            _engine.ProcessorMetrics += OnProcessorMetrics;
            StartRenderTimer();
            await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _renderTimer?.Stop();
            _engine.AudioLevels -= OnAudioLevels;
            _engine.ProcessorMetrics -= OnProcessorMetrics;
        };
    }

    /// <summary>
    /// Lets the view be built without arguments by creating its own EngineClient.
    /// </summary>
    public ProcessorView() : this(new EngineClient()) { }

    /// <summary>Draws meters from peak-hold state at a steady cadence.</summary>
    private void StartRenderTimer()
    {
        // Loaded can fire again after the view is re-attached, so an existing timer (stopped by
        // Unloaded) is restarted instead of stacking a second one.
        if (_renderTimer is not null) { _renderTimer.Start(); return; }
        // 33 ms gives roughly 30 redraws per second.
        _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _renderTimer.Tick += (_, _) =>
        {
            // Each meter's state is advanced once per frame before the draw reads Displayed and
            // Peak.
            _meterInL.Tick();
            _meterInR.Tick();
            _meterOutL.Tick();
            _meterOutR.Tick();
            DrawMeter("InL", "InLPeak", _meterInL);
            DrawMeter("InR", "InRPeak", _meterInR);
            DrawMeter("OutL", "OutLPeak", _meterOutL);
            DrawMeter("OutR", "OutRPeak", _meterOutR);
        };
        _renderTimer.Start();
    }

    private void DrawMeter(string barName, string peakName, PeakMeter m)
    {
        var bar = this.FindControl<Border>(barName);
        var peak = this.FindControl<Border>(peakName);
        var val = this.FindControl<TextBlock>(barName + "Val");
        var host = bar?.Parent as Canvas;
        if (host is null) return;
        // Derive width from the parent Border track.
        double width = (host.Parent as Border)?.Bounds.Width ?? 0;
        if (width <= 0) return;
        double db = LinearToDb(m.Displayed);
        double peakDb = LinearToDb(m.Peak);
        // Map -60..0 dB to 0..100%
        double pct = Math.Clamp((db + 60.0) / 60.0, 0.0, 1.0);
        double pctPeak = Math.Clamp((peakDb + 60.0) / 60.0, 0.0, 1.0);
        bar!.Width = pct * width;
        if (peak is not null) Canvas.SetLeft(peak, pctPeak * width - 1);
        string greenFill = barName.StartsWith("In") ? "#00b0ff" : "#34c759";
        // Bars above -6 dB turn red and those above -18 dB turn yellow; below that, input bars are
        // blue and output bars green.
        bar.Background = Brush.Parse(db > -6.0 ? "#ff3b30" : db > -18.0 ? "#ffcc00" : greenFill);
        if (val is not null)
            val.Text = peakDb <= -99.0 ? "—" : peakDb.ToString("F0") + " dB";
    }

    /// <summary>
    /// Example: 0.5 gives 20 × log10(0.5) ≈ -6.02 dB and 1.0 gives 0 dB; zero or negative input
    /// avoids Log10 of zero by returning -100.
    /// </summary>
    private static double LinearToDb(float linear) =>
        linear <= 0f ? -100.0 : 20.0 * Math.Log10(linear);

    /// <summary>
    /// The label changes only when the value changes, so it keeps its markup text until the slider
    /// first moves or is set in code.
    /// </summary>
    private void WireLabel(string sliderName, string labelName, string format, string suffix = "")
    {
        var s = this.FindControl<Slider>(sliderName);
        var l = this.FindControl<TextBlock>(labelName);
        if (s is null || l is null) return;
        s.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                l.Text = s.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + suffix;
        };
    }

    private void WirePctLabel(string sliderName, string labelName)
    {
        var s = this.FindControl<Slider>(sliderName);
        var l = this.FindControl<TextBlock>(labelName);
        if (s is null || l is null) return;
        s.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                l.Text = Math.Round(s.Value * 100).ToString() + "%";
        };
    }

    private bool _suppressLive;
    private System.Threading.Timer? _liveApplyTimer;
    /// <summary>
    /// Created on the first load and then only stopped and restarted, so reattaching never adds a
    /// second Tick handler.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _renderTimer;
}
