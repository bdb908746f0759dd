using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Tincture.App;

/// <summary>A three-quarter ring in the accent colour that turns while it is visible.</summary>
public sealed class Spinner : Shape
{
    private readonly Geometry _arc;
    private readonly RotateTransform _turn;

    public Spinner(double size)
    {
        Width = Height = size;
        StrokeThickness = Math.Max(1.5, size / 9);
        StrokeStartLineCap = StrokeEndLineCap = PenLineCap.Round;
        SetResourceReference(StrokeProperty, T.Accent);
        double c = size / 2, r = (size - StrokeThickness) / 2;
        _arc = new PathGeometry([new PathFigure(new Point(c + r, c),
            [new ArcSegment(new Point(c, c - r), new Size(r, r), 0, true, SweepDirection.Clockwise, true)], false)]);
        _arc.Freeze();
        RenderTransform = _turn = new RotateTransform(0, c, c);
        IsVisibleChanged += (_, _) => _turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
        System.Windows.Automation.AutomationProperties.SetName(this, "Working");
    }

    protected override Geometry DefiningGeometry => _arc;
}
