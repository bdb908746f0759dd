using System.Windows;
using System.Windows.Controls;

namespace Tincture.App;

/// <summary>Keeps its child square: it measures as wide as it is offered (120 when the
/// width is unbounded) and arranges the child at min(width, height) in its top-left corner.</summary>
public sealed class Square : Decorator
{
    protected override Size MeasureOverride(Size available)
    {
        // Measure may not return an infinite size, so an unbounded width falls back to 120.
        var edge = double.IsInfinity(available.Width) ? 120 : available.Width;
        Child?.Measure(new Size(edge, edge));
        return new Size(edge, edge);
    }
    protected override Size ArrangeOverride(Size final)
    {
        // The smaller side keeps the child square when the height is short.
        var edge = Math.Min(final.Width, final.Height);
        Child?.Arrange(new Rect(0, 0, edge, edge));
        return new Size(edge, edge);
    }
}
