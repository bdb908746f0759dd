using System.Windows;
using System.Windows.Controls;

namespace Tincture.App;

/// <summary>One section of the inspector: an icon and a title, an optional control at the right of the title, and the content below.</summary>
public sealed class Card : Border
{
    public TextBlock TitleText { get; }
    public ContentControl TitleIcon { get; }

    public Card(string title, string icon, UIElement content, UIElement? accessory = null)
    {
        Padding = new Thickness(14);
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        // Resource references rather than fixed brushes, so the card repaints when the theme's
        // brushes are swapped.
        SetResourceReference(BackgroundProperty, T.Chip);
        SetResourceReference(BorderBrushProperty, T.ChipStroke);

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        TitleIcon = new ContentControl { Content = Icons.Make(icon, 17, T.Accent), IsTabStop = false,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(TitleIcon, Dock.Left);
        header.Children.Add(TitleIcon);
        if (accessory is not null)
        {
            DockPanel.SetDock(accessory, Dock.Right);
            header.Children.Add(accessory);
        }
        // The title goes in last on purpose: a DockPanel's last child fills what the icon on the
        // left and the accessory on the right leave over.
        TitleText = Ui.With(Ui.Text(title, 14, T.Text, FontWeights.SemiBold), t => t.VerticalAlignment = VerticalAlignment.Center);
        header.Children.Add(TitleText);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(content);
        Child = stack;
    }
}
