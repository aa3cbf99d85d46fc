/*
 * Pushes one processor metrics snapshot onto the view's named controls: loudness bars, a
 * gain-reduction bar, a centred AGC bar, gate LEDs, a clip counter, stereo input meters and
 * per-band bars. Input levels are not drawn here; ApplyMetrics only stores them in the PeakMeter
 * fields, whose Displayed and Peak values change only when Tick runs.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using SysaTix.Desktop.Services;
using System;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

using Avalonia.Controls.Shapes;
using System.Linq;

namespace SysaTix.Desktop.Views;

public partial class ProcessorView : UserControl
{
    private sealed class PeakMeter
    {
        public float Input, Displayed, Peak;
        public DateTime PeakHeldUntil;
        public void Tick()
        {
            DateTime now = DateTime.UtcNow;
            // The elapsed time is capped at 0.1 s, so a long pause between ticks cannot drop the
            // meter at once; a 0.5 s gap still counts as 0.1 s, lowering Displayed by at most
            // 0.07.
            float dt = (float)Math.Min(0.1, (now - LastTick).TotalSeconds);
            LastTick = now;
            // The display jumps up to a louder input at once but falls at 0.7 per second, never
            // below Input.
            Displayed = Math.Max(Input, Displayed - 0.7f * dt);
            // A new peak is held for 1.5 s, then sinks at 0.4 per second but stays at or above the
            // current Input.
            if (Input >= Peak) { Peak = Input; PeakHeldUntil = now.AddSeconds(1.5); }
            else if (now > PeakHeldUntil) Peak = Math.Max(Input, Peak - 0.4f * dt);
        }
        /// <summary>
        /// Stores the latest sample, so Input always follows the newest value and only
        /// Displayed and Peak smooth it.
        /// </summary>
        public void Sample(float linear) => Input = linear;
        /// <summary>
        /// Starting at construction time makes the first Tick measure its step from when the meter
        /// was created.
        /// </summary>
        public DateTime LastTick = DateTime.UtcNow;
    }
    private record SinPreset(
        float TargetLufs, float OutputCeiling, bool AgcEnabled, float AgcDrive, float AgcTargetRms,
        float AgcAttack, float AgcRelease, float AgcMaxGain, float AgcMinGain,
        float LimThreshold, float LimLookahead, bool StereoEnabled, float StereoWidth, float StereoDiffusion, float StereoDepth);

    private sealed class BandUi
    {
        public required Slider Threshold { get; init; }
        public required Slider Ratio { get; init; }
        public required Slider Attack { get; init; }
        public required Slider Release { get; init; }
        public required Slider Makeup { get; init; }
        public required Border GrBar { get; init; }
        public required TextBlock GrVal { get; init; }
        public required Ellipse GateLed { get; init; }
        public required ToggleSwitch GateEnabled { get; init; }
        public required Slider GateThr { get; init; }
        public required Slider GateRng { get; init; }
        public required Slider GateAtt { get; init; }
        public required Slider GateRel { get; init; }
        public required StackPanel GateControls { get; init; }
    }

    private void ApplyMetrics(ProcessorMetricsDto m)
    {
        SetLufsBar("MBar", "MVal", m.MomentaryLufs);
        SetLufsBar("SBar", "SVal", m.ShortTermLufs);
        SetLufsBar("IBar", "IVal", m.IntegratedLufs);
        float maxGr = 0;
        // Starting at 0 means an empty band array, or only negative values, leaves maxGr at 0.
        for (int b=0; b<m.BandGr.Length; b++) if (m.BandGr[b] > maxGr) maxGr = m.BandGr[b];
        // The shown reduction is whichever is larger, the overall figure or the most-reducing
        // band.
        float netGr = Math.Max(m.GainReductionDb, maxGr);
        var grBar = this.FindControl<Border>("GrBar");
        var grVal = this.FindControl<TextBlock>("GrVal");
        if (grBar != null) 
        {
            // 20 dB fills the whole track, so 5 dB gives a quarter; the colour turns orange above
            // 3 dB and red above 9 dB.
            grBar.Width = Math.Clamp(netGr / 20.0, 0.0, 1.0) * GetTrackWidth(grBar);
            string grColor = netGr > 9f ? "#FF3B30" : (netGr > 3f ? "#FF9500" : "#007AFF");
            grBar.Background = Brush.Parse(grColor);
        }
        if (grVal != null) grVal.Text = $"{netGr:F1} dB";
        var agcBar = this.FindControl<Border>("AgcBar");
        var agcVal = this.FindControl<TextBlock>("AgcVal");
        var parent = agcBar?.Parent as Canvas;
        if (parent != null && agcBar != null)
        {
            Border? track = parent.Parent as Border;
            // With no enclosing Border the track is taken as 100 wide.
            double w = track?.Bounds.Width ?? 100.0;
            double center = w / 2.0;
            // The bar grows from the centre in either direction; with a 200-wide track, -6 dB
            // gives -0.3, a width of 30 and a left edge of 70.
            double agcNorm = Math.Clamp(m.AgcGainDb / 20.0, -1.0, 1.0);
            double barW = Math.Abs(agcNorm) * center;
            agcBar.Width = barW;
            Canvas.SetLeft(agcBar, agcNorm >= 0.0 ? center : center - barW);
            agcBar.Background = Brush.Parse(agcNorm >= 0.0 ? "#34C759" : "#007AFF");
        }
        if (agcVal != null) agcVal.Text = $"{(m.AgcGainDb >= 0 ? "+" : "")}{m.AgcGainDb:F1} dB";
        var agcLed = this.FindControl<Ellipse>("AgcGateLed");
        if (agcLed != null) agcLed.Fill = Brush.Parse(m.AgcGated ? "#34C759" : "#AEAEB2");
        var clipRate = this.FindControl<TextBlock>("ClipRate");
        // With no repaired clips the text is cleared, not set to zero.
        if (clipRate != null) clipRate.Text = m.ClipsRepaired > 0 ? $"{m.ClipsRepaired} clips/sec" : "";
        _meterInL.Sample(m.InL);
        _meterInR.Sample(m.InR);
        // At most four bands are drawn, and fewer if BandGr is shorter.
        for (int b=0; b<4 && b<m.BandGr.Length; b++)
        {
            var bui = _bands[b];
            bui.GrBar.Width = Math.Clamp(m.BandGr[b] / 20.0, 0.0, 1.0) * GetTrackWidth(bui.GrBar);
            bui.GrVal.Text = $"{m.BandGr[b]:F1}";
            bui.GateLed.Fill = Brush.Parse(m.BandGated[b] ? "#34C759" : "#AEAEB2");
        }
    }
}
