using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace SysaTix.Desktop.Controls;

/// <summary>
/// Segmented 28-segment peak meter (−60…+3 dBFS) with a white peak-hold segment
/// that decays after 1.5 s. The fall timer lives here so every consumer gets
/// identical ballistics.
/// </summary>
public sealed class SegmentedPeakMeter : Control
{
    public static readonly StyledProperty<double> ValueDbProperty =
        AvaloniaProperty.Register<SegmentedPeakMeter, double>(nameof(ValueDb), MinDb);

    public double ValueDb
    {
        get => GetValue(ValueDbProperty);
        set => SetValue(ValueDbProperty, value);
    }

    private const double MinDb = -60.0;
    private const double MaxDb = 3.0;
    private const int    SegmentCount = 28;

    private const double FrameRate = 60.0;
    private const double FallDbPerSec = 13.0;
    private const double HoldFallDbPerSec = 20.0;
    private const double HoldTimeSec = 1.5;

    private readonly DispatcherTimer _timer;
    private double _current = MinDb;
    private double _hold = MinDb;
    private double _holdT;

    public SegmentedPeakMeter()
    {
        ClipToBounds = true;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / FrameRate) };
        _timer.Tick += (_, _) =>
        {
            // The step is the nominal tick, not measured time, so late ticks slow the fall in real
            // time. Each tick drops the level about 0.22 dB.
            var dt = 1.0 / FrameRate;
            var v = ValueDb;
            // Rises are instant. A NaN value fails this comparison and falls like silence.
            if (v > _current) _current = v;
            else _current = Math.Max(MinDb, _current - (FallDbPerSec * dt));

            // Hold segment only moves up with fresh peaks; slides down after 1.5 s.
            if (_current >= _hold)
            {
                _hold = _current;
                // Resetting the counter gives every new or equal peak a fresh 1.5 s hold.
                _holdT = 0;
            }
            else
            {
                _holdT += dt;
                // Past the hold time the marker drops about 0.33 dB per tick and never below the
                // current level.
                if (_holdT > HoldTimeSec)
                    _hold = Math.Max(_current, _hold - HoldDecayPerFrame(dt));
            }

            InvalidateVisual();
        };
        // Ticks and redraws run only while the control is in the visual tree.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    private static double HoldDecayPerFrame(double dt) => HoldFallDbPerSec * dt;

    // Cache brushes — Render() runs 60×/s and these colours are fixed.
    private static readonly SolidColorBrush BgBrush      = new(Color.FromRgb(10, 10, 10));
    private static readonly SolidColorBrush SegOffBrush  = new(Color.FromRgb(28, 28, 28));
    private static readonly SolidColorBrush GreenBrush   = new(Color.FromRgb(52, 199, 89));
    private static readonly SolidColorBrush YellowBrush  = new(Color.FromRgb(255, 149, 0));
    private static readonly SolidColorBrush RedBrush     = new(Color.FromRgb(255, 59, 48));
    private static readonly SolidColorBrush HoldBrush    = new(Color.FromRgb(255, 255, 255));

    public override void Render(DrawingContext ctx)
    {
        // Render draws in the control's own coordinates, so the rect starts at 0,0 whatever the
        // control's place in its parent.
        var r = new Rect(Bounds.Size);
        // Bounds that are too small draw nothing at all, not even the background.
        if (r.Width < 4 || r.Height < 20) return;

        ctx.DrawRectangle(BgBrush, null, new RoundedRect(r, 2));

        // Slots are laid out top-down: loop index 0 is the top slot (highest
        // level, red) and index 27 is the bottom slot (lowest level, green).
        // We keep a small fixed inset on every side of the bar.
        var pad = 1.5;
        var segH = (r.Height - pad * 2) / SegmentCount;

        // Number of segments that should be lit for current / hold. dB → lit
        // count is a linear ramp over MinDb..MaxDb.
        var lit = SegmentsLit(_current);
        // Index of the topmost lit segment. It is -1 when the hold sits at MinDb, which the render
        // loop treats as no marker.
        var holdSeg = SegmentsLit(_hold) - 1;

        for (var i = 0; i < SegmentCount; i++)
        {
            // Position of this slot (index 0 = top). Slot height:
            // segH less a 1 px gap so adjacent segments have a hairline border.
            var posY = i * segH + pad;
            var rect = new Rect(r.X + pad, r.Y + posY, r.Width - (pad * 2), segH - 1);

            var level = (27 - i); // 27 = top (red), 0 = bottom (-60, green)

            if (level < lit)
            {
                ctx.DrawRectangle(SegmentBrush(level), null, rect);
            }
            else
            {
                ctx.DrawRectangle(SegOffBrush, null, rect);
            }

            if (level == holdSeg && holdSeg >= 0)
            {
                // The marker is a bar at most 2 px tall along the top edge of the held segment.
                var holdRect = new Rect(rect.X, rect.Y, rect.Width, Math.Min(2, rect.Height));
                ctx.DrawRectangle(HoldBrush, null, holdRect);
            }
        }
    }

    private static int SegmentsLit(double db)
    {
        if (db <= MinDb) return 0;
        if (db >= MaxDb) return SegmentCount;
        // The range of 63 dB over 28 segments gives 2.25 dB each. Ceiling lights a segment as soon
        // as the level enters it, so -59 dB gives 0.44, which lights 1 segment, and -6 dB lights
        // exactly 24.
        var n = (db - MinDb) / (MaxDb - MinDb) * SegmentCount;
        return (int)Math.Ceiling(n);
    }

    private static ISolidColorBrush SegmentBrush(int segIdx)
    {
        // Colour banding: red sits above 0 dBFS
        // (we only show 0…3 dB of headroom), yellow from 0 down to -6, green below.
        var db = MinDb + (((segIdx + 0.5) / SegmentCount) * (MaxDb - MinDb));
        if (db > 0)  return RedBrush;
        if (db > -6) return YellowBrush;
        return GreenBrush;
    }
}
