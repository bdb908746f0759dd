using System.Windows;
using System.Windows.Controls;

namespace Tincture.App;

/// <summary>A small rounded panel floating over the preview, for its controls, status and notices.</summary>
public sealed class Chip : Border
{
    public Chip(UIElement content, double horizontalPadding, double verticalPadding)
    {
        Child = content;
        Padding = new Thickness(horizontalPadding, verticalPadding, horizontalPadding, verticalPadding);
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        // Same brushes as Card, by resource reference, so chips and cards follow a theme change
        // together.
        SetResourceReference(BackgroundProperty, T.Chip);
        SetResourceReference(BorderBrushProperty, T.ChipStroke);
    }
}
