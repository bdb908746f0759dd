using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Tincture.App;

/// <summary>A row of segments of which one at most is selected, like a group of radio buttons.</summary>
public sealed class Segmented : Border
{
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    private int _selected = -1;

    /// <summary>Raised with the segment's index when the user clicks a segment that was not selected.</summary>
    public event Action<int>? SelectionChanged;

    public Segmented()
    {
        Child = _row;
        Padding = new Thickness(2);
        CornerRadius = new CornerRadius(8);
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(BackgroundProperty, T.Divider);
    }

    /// <summary>Replaces the segments; none is selected until <see cref="Select"/> says which.</summary>
    public void SetItems(IEnumerable<(UIElement Content, string? ToolTip)> items)
    {
        _row.Children.Clear();
        _selected = -1;
        foreach (var (content, toolTip) in items)
        {
            var segment = new Border { Child = content, Padding = new Thickness(9, 4, 9, 4), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), Background = System.Windows.Media.Brushes.Transparent,
                ToolTip = toolTip, Cursor = Cursors.Hand };
            if (toolTip is not null) AutomationProperties.SetName(segment, toolTip);
            var index = _row.Children.Count;
            segment.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                if (index == _selected) return;
                Select(index);
                SelectionChanged?.Invoke(index);
            };
            _row.Children.Add(segment);
        }
    }

    /// <summary>Shows segment <paramref name="index"/> as selected (−1: none) without raising <see cref="SelectionChanged"/>.</summary>
    public void Select(int index, bool animate = true)
    {
        _selected = index;
        for (var i = 0; i < _row.Children.Count; i++)
        {
            var segment = (Border)_row.Children[i];
            if (i == index)
            {
                segment.SetResourceReference(BackgroundProperty, T.Window);
                segment.SetResourceReference(BorderBrushProperty, T.ChipStroke);
            }
            else
            {
                segment.Background = System.Windows.Media.Brushes.Transparent;
                segment.BorderBrush = null;
            }
        }
    }
}
