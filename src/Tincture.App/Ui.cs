using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Tincture.App;

/// <summary>Small builders for the text and buttons that every view uses.</summary>
public static class Ui
{
    /// <summary>Runs <paramref name="setup"/> on the element and returns it, so an element can be set up where it is added.</summary>
    public static TElement With<TElement>(TElement element, Action<TElement> setup)
    {
        setup(element);
        return element;
    }

    /// <summary>A text in the theme brush <paramref name="brushKey"/>.</summary>
    public static TextBlock Text(string text, double size, string brushKey = T.Text, FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>A button with an optional icon in the accent colour; a primary one is filled with the accent instead.</summary>
    public static Button AccentButton(string text, string? icon = null, Action? onClick = null, bool primary = false)
    {
        var foreground = primary ? T.Window : T.Text;
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null)
            content.Children.Add(With(Icons.Make(icon, 16, primary ? foreground : T.Accent),
                i => { i.Margin = new Thickness(0, 0, 7, 0); i.VerticalAlignment = VerticalAlignment.Center; }));
        content.Children.Add(Text(text, 14, foreground, primary ? FontWeights.SemiBold : null));
        var button = new Button { Content = content, Padding = new Thickness(14, 8, 14, 8) };
        if (primary) button.SetResourceReference(Control.BackgroundProperty, T.Accent);
        AutomationProperties.SetName(button, text);
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Figures of equal width, so numbers in a column line up and do not jitter as they change.</summary>
    public static void FontFeatures(this TextBlock text) =>
        Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
}
