using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tincture.App;

/// <summary>The left-hand column: the four modes, the current one marked, then the wells of the
/// current mode and the well for a photo to preview the LUT on.</summary>
public sealed class Sidebar : ScrollViewer
{
    private readonly AppModel _model;
    private readonly StackPanel _stack = new() { Margin = new Thickness(14) };
    private readonly Dictionary<Slot, ImageWell> _wells = new();

    public Sidebar(AppModel model)
    {
        _model = model;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = false;
        Content = _stack;
        model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppModel.Mode)) Build(); };
        Build();
    }

    private void Build()
    {
        _stack.Children.Clear();
        foreach (var mode in ModeText.All)
        {
            bool current = mode == _model.Mode;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Ui.With(Icons.Make(ModeText.Symbol(mode), 18, current ? T.Accent : T.Text),
                i => i.Margin = new Thickness(0, 0, 10, 0)));
            row.Children.Add(Ui.With(Ui.Text(ModeText.Title(mode), 13.5, T.Text, current ? FontWeights.SemiBold : null),
                t => t.VerticalAlignment = VerticalAlignment.Center));
            var item = new Border { Child = row, Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 2), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            if (current) item.SetResourceReference(Border.BackgroundProperty, T.Chip);
            AutomationProperties.SetName(item, ModeText.Title(mode));
            item.MouseLeftButtonUp += (_, _) => _model.Mode = mode;
            _stack.Children.Add(item);
        }
        foreach (var slot in ModeText.Slots(_model.Mode).Append(Slot.Preview))
        {
            if (slot == Slot.Preview)
            {
                var divider = new Border { Height = 1, Margin = new Thickness(0, 18, 0, 0) };
                divider.SetResourceReference(Border.BackgroundProperty, T.Divider);
                _stack.Children.Add(divider);
            }
            // A well is made once and kept, so that each listens to the model only once.
            if (!_wells.TryGetValue(slot, out var well)) _wells[slot] = well = new ImageWell(_model, slot);
            well.Margin = new Thickness(0, 18, 0, 0);
            _stack.Children.Add(well);
        }
    }
}
