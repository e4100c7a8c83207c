using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace FileSyncClient;

/// <summary>
/// A dial showing a speed in megabits per second, with a needle: the kind of meter people already know how
/// to read. It is drawn with shapes: an arc, a line and two numbers.
/// </summary>
internal sealed class SpeedGauge : Canvas
{
    private readonly Path _value;
    private readonly Line _needle;
    private readonly TextBlock _number;
    /// <summary>
    /// With R = 76 and a stroke 14 wide, the arc's top edge is at y = 35, below the caption. Its
    /// ends reach about y = 179, inside the 184 height. Cx is half the 200 width.
    /// </summary>
    private const double Cx = 100, Cy = 118, R = 76;   // centre and radius of the sweep
    // Degrees run clockwise with 0 at three o'clock on screen, because y grows downwards;
    // so the meter starts at the lower left (135°) and sweeps up over the top to 405°, an open gap at the bottom.
    private const double StartDeg = 135, SweepDeg = 270;
    private static readonly double[] Scales = { 10, 25, 50, 100, 200, 300, 500, 1000, 2000, 5000 };
    /// <summary>
    /// Full scale starts at 100 Mbps, the value of Cx. Show only ever raises it, so it is never
    /// below 100.
    /// </summary>
    private double _scale = Cx;          // full scale, in Mbps: grows in steps so the needle never hits the wall
    private double _shownScale = Cx;     // the scale actually being drawn, easing towards _scale
    private double _target, _shown;
    private DateTime _last = DateTime.UtcNow;

    public SpeedGauge(string caption, Windows.UI.Color color)
    {
        Width = 200; Height = 184;
        var brush = new SolidColorBrush(color);
        var track = new Path { StrokeThickness = 14, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Data = Arc(StartDeg, StartDeg + SweepDeg) };
        track.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(46, 128, 128, 128));
        _value = new Path { StrokeThickness = 14, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke = brush };
        _needle = new Line { StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke = brush };
        // The order of adding sets the drawing order: the value arc over the track, the needle
        // over both, and the hub over the needle's base.
        Children.Add(track); Children.Add(_value); Children.Add(_needle);
        // The hub the needle turns around: a needle that turned around nothing could not be read where it points.
        var hub = new Ellipse { Width = 12, Height = 12, Fill = brush };
        SetLeft(hub, Cx - 6); SetTop(hub, Cy - 6);
        Children.Add(hub);

        _number = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Width = 120 };
        SetLeft(_number, Cx - 60); SetTop(_number, Cy + 12);
        Children.Add(_number);
        var units = new TextBlock { Text = "Mbps", FontSize = 12, Opacity = 0.7, Width = 120, TextAlignment = TextAlignment.Center };
        SetLeft(units, Cx - 60); SetTop(units, Cy + 48);
        Children.Add(units);
        var label = new TextBlock { Text = caption, FontSize = 14, FontWeight = FontWeights.SemiBold, Width = 200, TextAlignment = TextAlignment.Center };
        SetTop(label, 0);
        Children.Add(label);
        Render();
    }

    /// <summary>
    /// At 135° and radius R this gives about (46.3, 171.7), the lower-left end of the sweep.
    /// </summary>
    private static Point On(double deg, double radius)
    {
        var rad = deg * Math.PI / 180;
        return new Point(Cx + radius * Math.Cos(rad), Cy + radius * Math.Sin(rad));
    }

    private static Microsoft.UI.Xaml.Media.Geometry Arc(double fromDeg, double toDeg)
    {
        var fig = new PathFigure { StartPoint = On(fromDeg, R), IsClosed = false };
        // Two end points alone fit both a short and a long arc; sweeps over 180°, such as the 216°
        // for 80%, need the large one.
        fig.Segments.Add(new ArcSegment
        {
            Point = On(toDeg, R), Size = new Size(R, R), SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = toDeg - fromDeg > 180,
        });
        var g = new PathGeometry();
        g.Figures.Add(fig);
        return g;
    }

    public void Show(double mbps)
    {
        if (mbps <= 0) { _scale = Cx; _shownScale = Cx; _shown = 0; }    // a retry: back to the bottom, from the start
        // The scale grows to the first step that leaves a tenth of headroom above the result, and never shrinks
        // until a retry; a result beyond the largest step is shown on the largest step.
        foreach (var fast in Scales)
            if (mbps * 1.1 <= fast) { _scale = Math.Max(_scale, fast); break; }
        // For 95 Mbps, 104.5 picks 200. Above about 4545 Mbps no step fits, so the scale is pinned
        // at 5000 and Render's clamp holds the needle at the end.
        if (mbps * 1.1 > Scales[^1]) _scale = Scales[^1];
        _target = mbps;
    }

    public void Step()
    {
        var now = DateTime.UtcNow;
        // The step is clamped to 1–100 ms, so the first frame, or one after a stall, moves at most
        // a tenth of a second's worth.
        var dt = Math.Clamp((now - _last).TotalSeconds, 0.001, 0.1);
        _last = now;
        if (Math.Abs(_target - _shown) < 0.05 && Math.Abs(_scale - _shownScale) < 0.05)
        {
            // Close enough to the result to stop: the last thing drawn may still be a little way off it.
            if (_shown != _target || _shownScale != _scale) { _shown = _target; _shownScale = _scale; Render(); }
            return;
        }
        // Easing by elapsed time keeps the pace independent of frame rate. Each 0.35 s closes 63%
        // of the gap, about 4.5% per 16 ms frame, while the scale settles faster, at 0.25 s.
        _shown += (_target - _shown) * (1 - Math.Exp(-dt / 0.35));
        _shownScale += (_scale - _shownScale) * (1 - Math.Exp(-dt / 0.25));
        Render();
    }

    private void Render()
    {
        // _shownScale only eases between scales of 100 or more, so this never divides by zero.
        var fraction = Math.Clamp(_shown / _shownScale, 0, 1);
        // From 100 up the decimals are dropped, so 123.4 shows "123" and 42.37 shows "42.4".
        // Anything under 0.05, a negative result included, shows a dash.
        _number.Text = _shown < 0.05 ? "–" : _shown >= Cx ? _shown.ToString("0") : _shown.ToString("0.0");
        // Below 0.005 of the sweep, about 1.35°, no value arc is drawn and only the track shows.
        _value.Data = fraction < 0.005 ? null : Arc(StartDeg, StartDeg + SweepDeg * fraction);
        // The needle reaches radius 54, inside the track's inner edge at 76 − 7 = 69.
        var tip = On(StartDeg + SweepDeg * fraction, 54);
        _needle.X1 = Cx; _needle.Y1 = Cy;
        _needle.X2 = tip.X; _needle.Y2 = tip.Y;
    }
}
