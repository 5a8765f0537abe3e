/*
 * Draws an area chart of a sample series together with download and upload labels. Update stores
 * the labels and the sample list and redraws, and a resize redraws from the stored list. Each
 * redraw clears the canvas and builds two paths from the same points: a stroked line, and a
 * translucent fill closed down to the bottom edge.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace PriroRel.Views;

public sealed partial class SpeedChart : UserControl
{
    private IReadOnlyList<double> _samples = Array.Empty<double>();

    public Windows.UI.Color Accent { get; set; } = Windows.UI.Color.FromArgb(0xFF, 0x38, 0xBD, 0xF8);

    public SpeedChart()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Redraw();
    }

    public void Update(string downloadLabel, string uploadLabel, IReadOnlyList<double> samples)
    {
        DownText.Text = "↓ " + downloadLabel;
        UpText.Text = "↑ " + uploadLabel;
        _samples = samples;
        Redraw();
    }

    private void Redraw()
    {
        ChartCanvas.Children.Clear();
        var width = ChartCanvas.ActualWidth;
        var height = ChartCanvas.ActualHeight;
        // Before layout the canvas reports zero size, and with no samples there is nothing to
        // draw, so the canvas stays empty.
        if (width <= 0 || height <= 0 || _samples.Count == 0)
        {
            return;
        }

        // A floor of 1 avoids dividing by zero when every sample is 0; such a series draws as a
        // flat line near the bottom.
        var max = Math.Max(_samples.Max(), 1);
        // Points span the full width. For example, 5 samples on a width of 200 give a step of 50
        // and x values 0 to 200. A single sample sits at x = 0.
        var step = width / Math.Max(_samples.Count - 1, 1);

        var fill = new Path { Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(48, Accent.R, Accent.G, Accent.B)) };
        var stroke = new Path { Stroke = new SolidColorBrush(Accent), StrokeThickness = 2 };
        var fillGeometry = new PathGeometry();
        var strokeGeometry = new PathGeometry();
        // The fill starts at the bottom-left corner, so its first segment rises to the first
        // sample.
        var fillFigure = new PathFigure { StartPoint = new Windows.Foundation.Point(0, height) };
        var strokeFigure = new PathFigure();

        for (var i = 0; i < _samples.Count; i++)
        {
            var x = i * step;
            // This keeps a 4-pixel margin above and below the line. For example, with height 100
            // and max 10, a sample of 10 gives y = 4, a sample of 0 gives y = 96, and a sample of
            // 5 gives y = 50.
            var y = height - (_samples[i] / max) * (height - 8) - 4;
            var point = new Windows.Foundation.Point(x, y);
            if (i == 0)
            {
                strokeFigure.StartPoint = point;
                fillFigure.Segments.Add(new LineSegment { Point = point });
            }
            else
            {
                strokeFigure.Segments.Add(new LineSegment { Point = point });
                fillFigure.Segments.Add(new LineSegment { Point = point });
            }
        }

        // These segments drop to the bottom-right corner and return to the bottom-left corner,
        // closing the area under the line.
        fillFigure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(width, height) });
        fillFigure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(0, height) });
        fillGeometry.Figures.Add(fillFigure);
        strokeGeometry.Figures.Add(strokeFigure);
        fill.Data = fillGeometry;
        stroke.Data = strokeGeometry;

        // The fill is added first so the stroke draws on top of it.
        ChartCanvas.Children.Add(fill);
        ChartCanvas.Children.Add(stroke);
    }
}
