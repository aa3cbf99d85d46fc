/*
 * Draws an analog VU meter whose needle lags its dB value. While the control is in the visual
 * tree, a dispatcher timer ticks about 60 times a second, eases a private smoothed value toward
 * ValueDb and asks for a redraw. Render then paints, from the smoothed value, the bezel, face,
 * ticks with labels, overload arc, dots, needle and hub in that order, so later layers cover
 * earlier ones. One dB-to-angle mapping places every mark, which keeps the scale, arc and needle
 * aligned.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace SysaTix.Desktop.Controls
{
    /// <summary>
    /// Analog VU meter — cream face, arced scale, dark needle and a red overload arc. The needle
    /// eases toward ValueDb with first-order smoothing.
    /// </summary>
    public sealed class AnalogVuMeter : Control
    {
        /// <summary>
        /// The -60 dB default is below the scale, so an unset meter rests its needle at the low
        /// stop.
        /// </summary>
        public static readonly StyledProperty<double> ValueDbProperty =
            AvaloniaProperty.Register<AnalogVuMeter, double>(nameof(ValueDb), -60.0);

        private static readonly ISolidColorBrush FaceBrush = new SolidColorBrush(Color.FromRgb(248, 235, 192));
        private static readonly ISolidColorBrush BezelBrush = new SolidColorBrush(Color.FromRgb(20, 20, 20));
        private static readonly ISolidColorBrush GlowBrush = new SolidColorBrush(Color.FromArgb(128, 255, 245, 208));
        private static readonly ISolidColorBrush NeedleBrush = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        private static readonly ISolidColorBrush HubBrush = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        private static readonly ISolidColorBrush OverloadBrush = new SolidColorBrush(Color.FromRgb(206, 31, 42));
        private static readonly ISolidColorBrush ScaleBrush = new SolidColorBrush(Color.FromRgb(16, 16, 16));
        private static readonly ISolidColorBrush DotBrush = new SolidColorBrush(Color.FromRgb(206, 31, 42));
        private static readonly Typeface ScaleType = new Typeface("Helvetica", FontStyle.Normal, FontWeight.SemiBold);

        public double ValueDb
        {
            get => GetValue(ValueDbProperty);
            set => SetValue(ValueDbProperty, value);
        }

        /// <summary>
        /// Starts at the property default so the needle does not sweep on first display.
        /// </summary>
        private double _smoothed = -60;
        private readonly DispatcherTimer _timer;
        private readonly double _alpha;

        private const double MinDb = -20.0;
        private const double MaxDb = 3.0;
        private const double SweepDeg = 130.0;
        private const double TauSec = 0.217;
        private const double FrameRate = 60.0;

        public AnalogVuMeter()
        {
            ClipToBounds = true;
            // Per-tick smoothing factor: 1 - e^(-1/(60 × 0.217)) ≈ 0.074, so each tick closes
            // about 7.4% of the remaining gap and about 13 ticks (0.217 s) cover 63% of a step.
            _alpha = 1.0 - Math.Exp(-1.0 / (FrameRate * TauSec));
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / FrameRate) };
            _timer.Tick += (_, _) =>
            {
                var target = ValueDb;
                // Example: with the needle at -20 and a target of 0, one tick gives -20 + 20 ×
                // 0.074 ≈ -18.5.
                _smoothed += (target - _smoothed) * _alpha;
                InvalidateVisual();
            };
            // Stopping on detach means a meter outside the visual tree does no ticking or
            // redrawing.
            AttachedToVisualTree += (_, _) => _timer.Start();
            DetachedFromVisualTree += (_, _) => _timer.Stop();
        }

        public override void Render(DrawingContext ctx)
        {
            // Render draws in the control's own coordinates, so the rect starts at 0,0 whatever
            // the control's place in its parent.
            var bounds = new Rect(Bounds.Size);
            // Under 20 pixels in either direction nothing is drawn, not even the bezel.
            if (bounds.Width < 20 || bounds.Height < 20)
            {
                return;
            }

            ctx.DrawRectangle(BezelBrush, null, new RoundedRect(bounds, 6));

            var facePad = 6.0;
            var face = new Rect(
                bounds.X + facePad,
                bounds.Y + facePad,
                bounds.Width - facePad * 2,
                bounds.Height - facePad * 2);
            ctx.DrawRectangle(FaceBrush, null, new RoundedRect(face, 4));

            var glowRect = new Rect(face.X, face.Y, face.Width, face.Height * 0.18);
            ctx.DrawRectangle(GlowBrush, null, new RoundedRect(glowRect, 3));

            var cx = face.X + face.Width / 2.0;
            // The pivot sits near the bottom of the face and the scale arcs above it; taking the
            // smaller of 45% of the width and 85% of the height keeps the arc inside the face both
            // ways.
            var cy = face.Y + face.Height * 0.95;
            var radius = Math.Min(face.Width * 0.45, face.Height * 0.85);

            var tickDbs = new[]
            {
                (db: MinDb, label: "-20", major: true),
                (db: -10.0, label: "-10", major: true),
                (db: -7.0, label: "-7", major: true),
                (db: -5.0, label: "-5", major: true),
                (db: -3.0, label: "-3", major: true),
                (db: -2.0, label: "-2", major: false),
                (db: -1.0, label: "-1", major: false),
                (db: 0.0, label: "VU", major: true),
                (db: 1.0, label: "+1", major: false),
                (db: 2.0, label: "+2", major: false),
                (db: 3.0, label: "+3", major: true)
            };

            var labelRadius = radius * 0.85;
            var tickOuter = radius * 0.99;
            var tickInner = radius * 0.93;

            foreach (var tick in tickDbs)
            {
                var angleDeg = DbToAngleDeg(tick.db);
                var angleRad = angleDeg * Math.PI / 180.0;

                var x1 = cx + tickInner * Math.Cos(angleRad);
                var y1 = cy + tickInner * Math.Sin(angleRad);
                var x2 = cx + tickOuter * Math.Cos(angleRad);
                var y2 = cy + tickOuter * Math.Sin(angleRad);

                ctx.DrawLine(
                    new Pen(ScaleBrush, tick.major ? 1.4 : 0.7),
                    new Point(x1, y1),
                    new Point(x2, y2));

                var ft = new FormattedText(
                    tick.label,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    ScaleType,
                    face.Height * 0.085,
                    ScaleBrush);

                // Subtracting half the measured text size centres each label on its point at 85%
                // of the radius.
                var lx = cx + labelRadius * Math.Cos(angleRad) - ft.Width / 2.0;
                var ly = cy + labelRadius * Math.Sin(angleRad) - ft.Height / 2.0;
                ctx.DrawText(ft, new Point(lx, ly));
            }

            // 0 dB to +3 dB spans about 318° to 335°.
            var overloadStart = DbToAngleDeg(0.0);
            var overloadEnd = DbToAngleDeg(MaxDb);
            DrawArc(ctx, cx, cy, radius * 0.97, overloadStart, overloadEnd, OverloadBrush, 4);

            // Dots at 92% of the radius sit just inside the ticks' inner ends; -20 has no dot.
            foreach (var db in new[] { -10.0, -7, -5, -3, -2, -1, 0, 1, 2, 3 })
            {
                var angleDeg = DbToAngleDeg(db);
                var angleRad = angleDeg * Math.PI / 180.0;
                var x = cx + (radius * 0.92) * Math.Cos(angleRad);
                var y = cy + (radius * 0.92) * Math.Sin(angleRad);
                ctx.DrawEllipse(DotBrush, null, new Point(x, y), 1.2, 1.2);
            }

            // The clamp is wider than the printed scale, so the needle can pass both ends: -25 dB
            // maps to about 177° and +4 dB to about 341°.
            var clamped = Math.Clamp(_smoothed, -25.0, 4.0);
            var needleAngleDeg = DbToAngleDeg(clamped);
            var needleAngleRad = needleAngleDeg * Math.PI / 180.0;
            var nx = cx + (radius * 0.97) * Math.Cos(needleAngleRad);
            var ny = cy + (radius * 0.97) * Math.Sin(needleAngleRad);

            ctx.DrawLine(
                new Pen(NeedleBrush, 1.4)
                    { LineCap = PenLineCap.Round },
                new Point(cx, cy),
                new Point(nx, ny));

            // Drawn after the needle so the hub covers its root.
            ctx.DrawEllipse(HubBrush, null, new Point(cx, cy), 5, 5);
        }

        private static double DbToAngleDeg(double db)
        {
            // frac runs from 0 at -20 dB to 1 at +3 dB, giving 205° to 335°; 0 dB gives 205 + 130
            // × 20/23 ≈ 318°. With screen y pointing down, 205° is upper left of the pivot, 270°
            // is straight up and 335° is upper right.
            var frac = (db - MinDb) / (MaxDb - MinDb);
            return 205.0 + frac * SweepDeg;
        }

        private static void DrawArc(DrawingContext ctx, double cx, double cy, double radius,
            double fromDeg, double toDeg, IBrush stroke, double thickness)
        {
            // The curve is drawn as 24 straight pieces with round caps; on the overload arc each
            // piece covers about 0.7°.
            const int segments = 24;
            var pen = new Pen(stroke, thickness)
                { LineCap = PenLineCap.Round };

            var prev = AngleToPoint(cx, cy, radius, fromDeg);
            for (var i = 1; i <= segments; i++)
            {
                var frac = (double)i / segments;
                var deg = fromDeg + (toDeg - fromDeg) * frac;
                var cur = AngleToPoint(cx, cy, radius, deg);
                ctx.DrawLine(pen, prev, cur);
                prev = cur;
            }
        }

        private static Point AngleToPoint(double cx, double cy, double r, double deg)
        {
            var rad = deg * Math.PI / 180.0;
            return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
        }
    }
}
