using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ObreZa.Foundation;

/// <summary>A small rotating arc for work of unknown length.</summary>
public sealed class Spinner : Viewbox
{
    public Spinner(double size)
    {
        Width = Height = size;
        var turn = new RotateTransform(0, 8, 8);
        // Three quarters of a circle on a 16×16 canvas.
        var arc = new Path
        {
            Data = Geometry.Parse("M8,1.5 A6.5,6.5 0 1 1 1.5,8"),
            Stroke = Palette.Accent,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = turn,
        };
        Child = new Canvas { Width = 16, Height = 16, Children = { arc } };
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
        // Turns only while shown, so a collapsed spinner costs nothing.
        IsVisibleChanged += (_, _) => turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? spin : null);
    }
}
