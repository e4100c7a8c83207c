using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FileSyncClient;

/// <summary>
/// Fast.com's overlapping download/upload lines, drawn on a plain Canvas
/// with Bezier paths -- no chart package: a line is a path, and that's all
/// this needs.
/// </summary>
sealed class SpeedGraph : Canvas
{
    private const double W = 540, H = 96;    // plot area; axis text sits outside it
    private const double Left = 36, Bottom = 18;

    /// <summary>
    /// The canvas adds the axis margins to the plot area: 540 + 36 + 6 = 582 wide, 96 + 18 + 8 =
    /// 122 high.
    /// </summary>
    public SpeedGraph() { Width = W + Left + 6; Height = H + Bottom + 8; }

    /// <summary>Redraw from the samples so far: both traces, smoothed.</summary>
    public void Draw(IReadOnlyList<Services.SpeedTests.Sample> samples,
                     Windows.UI.Color down, Windows.UI.Color up)
    {
        // Every call rebuilds the whole graph from the full sample list, so nothing carries over
        // between calls.
        Children.Clear();
        // Both phases share one time axis, with download in the left half and upload in the right
        // half. The Max(1, …) keeps the axis at least 2 s long, so the divisions below never
        // divide by zero.
        double total = Math.Max(1, Services.SpeedTests.PhaseSeconds) * 2;
        // The y axis: one scale for both phases, in round steps.
        double peak = samples.Count == 0 ? 10 : samples.Max(s => s.Mbps);
        double[] steps = [10, 25, 50, 100, 200, 300, 500, 1000, 2000, 5000];
        // The scale is the first step at least 10% above the peak. A peak of 45 needs 49.5, so the
        // scale is 50; a peak of 46 needs 50.6, so it is 100. Above 5000 the scale stays 5000 and
        // the traces are cut off at the top.
        double top = steps.FirstOrDefault(s => peak * 1.1 <= s, steps[^1]);

        foreach (int i in Enumerable.Range(0, 3))
        {
            // The three grid lines run from the bottom up, at y = 100, 52 and 4. This matches the
            // 4..100 band the traces are drawn in.
            double y = (H + 4) - H * i / 2;
            Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = Left, X2 = W + Left, Y1 = y, Y2 = y, StrokeThickness = 1,
                Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(40, 128, 128, 128))
            });
            var tick = new TextBlock
            {
                Text = (top * i / 2).ToString("0"), FontSize = 10, Opacity = 0.6,
                Width = Left - 6, TextAlignment = TextAlignment.Right
            };
            SetLeft(tick, 0); SetTop(tick, y - 8);
            Children.Add(tick);
        }
        foreach (var (t, label) in new[] { (0.0, "0 s"), (total / 2, $"{total / 2:0} s"), (total, $"{total:0} s") })
        {
            var tb = new TextBlock
            {
                Text = label, FontSize = 10, Opacity = 0.6, Width = 40,
                TextAlignment = TextAlignment.Center
            };
            // The right-hand label would start at 556 and spill past the canvas, so it is held
            // back to 542.
            SetLeft(tb, Math.Min(Left + W * t / total - 20, Width - 40)); SetTop(tb, H + 6);
            Children.Add(tb);
        }

        // Each phase runs on clock time, so the two halves meet in the middle
        // the way Fast.com draws it.
        void Trace(string phase, double offset, Windows.UI.Color color)
        {
            var pts = samples.Where(s => s.Phase == phase).ToList();
            // A path needs at least two points, so a phase with fewer samples draws nothing.
            if (pts.Count < 2) return;
            var icon = pts.Select((s, i) =>
            {
                // Smooth the raw samples with a short centered mean.
                int a = Math.Max(0, i - 2), b = Math.Min(pts.Count - 1, i + 2);
                // The window holds up to five samples and shrinks at the ends. The first point
                // averages pts[0..2].
                double mbps = 0;
                for (int k = a; k <= b; k++) mbps += pts[k].Mbps;
                mbps /= b - a + 1;
                return new Windows.Foundation.Point(
                    Left + W * (offset + s.T) / total,
                    (H + 4) - H * Math.Min(mbps, top) / top);
            }).ToList();

            var fig = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = icon[0], IsClosed = false };
            for (int i = 0; i < icon.Count - 1; i++)
            {
                // At the ends the neighbouring point is repeated, so the first and last segments
                // still get control points.
                var p0 = icon[Math.Max(0, i - 1)];
                var p1 = icon[i];
                var p2 = icon[i + 1];
                var p3 = icon[Math.Min(icon.Count - 1, i + 2)];
                // The control points are clamped to the plot band. Because a Bezier stays inside
                // the hull of its points, the curve cannot overshoot past the top or below zero.
                fig.Segments.Add(new Microsoft.UI.Xaml.Media.BezierSegment
                {
                    Point1 = new(p1.X + (p2.X - p0.X) / 6, Math.Clamp(p1.Y + (p2.Y - p0.Y) / 6, 4, H + 4)),
                    Point2 = new(p2.X - (p3.X - p1.X) / 6, Math.Clamp(p2.Y - (p3.Y - p1.Y) / 6, 4, H + 4)),
                    Point3 = p2
                });
            }
            var geo = new Microsoft.UI.Xaml.Media.PathGeometry();
            geo.Figures.Add(fig);
            Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geo,
                Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(color),
                StrokeThickness = 2.5,
                StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round,
                StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round
            });
        }

        Trace("down", 0, down);
        // The upload trace starts at the midpoint, where the download half ends.
        Trace("up", total / 2, up);
    }
}
