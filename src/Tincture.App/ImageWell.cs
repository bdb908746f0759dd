using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Tincture.Core;

namespace Tincture.App;

/// <summary>The well for one slot's image: empty, it shows what belongs there and opens a file on a click;
/// filled, it shows the picture, its name and a button that clears it. A file dropped on it loads into it.</summary>
public sealed class ImageWell : StackPanel
{
    private readonly AppModel _model;
    private readonly Slot _slot;
    /// <summary>
    /// A transparent background, not null, lets the empty parts of the well receive mouse clicks
    /// and drops.
    /// </summary>
    private readonly Grid _well = new() { Height = 124, Background = Brushes.Transparent };
    /// <summary>
    /// The outline ignores hit-testing so clicks pass through it to the well.
    /// </summary>
    private readonly Rectangle _outline = new() { RadiusX = 12, RadiusY = 12, StrokeThickness = 1.5,
        StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
    private readonly Border _picture = new() { CornerRadius = new CornerRadius(12) };
    private readonly StackPanel _empty = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12) };
    private readonly Spinner _spinner = new(20);
    private readonly Button _clear;
    private readonly TextBlock _name;
    private LoadedImage? _shown;
    private bool _targeted;

    public ImageWell(AppModel model, Slot slot)
    {
        _model = model;
        _slot = slot;
        Children.Add(Ui.With(Ui.Text(SlotText.Title(slot), 12, T.Secondary, FontWeights.SemiBold),
            t => t.Margin = new Thickness(0, 0, 0, 6)));

        AutomationProperties.SetName(_well, SlotText.Title(slot));
        // Child order is the stacking order: picture, outline, empty prompt, spinner, and the
        // clear button on top where it can be clicked.
        _well.Children.Add(_picture);
        _well.Children.Add(_outline);
        _empty.Children.Add(Icons.Make("photoPlus", 26, T.Secondary));
        _empty.Children.Add(Ui.With(Ui.Text(SlotText.Hint(slot), 12, T.Tertiary), t =>
        {
            t.TextAlignment = TextAlignment.Center; t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 8, 0, 0);
        }));
        _well.Children.Add(_empty);
        _spinner.HorizontalAlignment = HorizontalAlignment.Center;
        _spinner.VerticalAlignment = VerticalAlignment.Center;
        _well.Children.Add(_spinner);
        _clear = new Button { Content = Icons.Make("xmark", 12, T.Text), Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0), ToolTip = "Remove the image" };
        AutomationProperties.SetName(_clear, "Remove " + SlotText.Title(slot));
        _clear.Click += (_, _) => model.Clear(slot);
        _well.Children.Add(_clear);
        _well.MouseLeftButtonUp += (_, _) =>
        {
            // Clicking opens a file only while the slot is empty and idle; a filled well ignores
            // clicks.
            if (!model.Images.ContainsKey(slot) && !model.IsLoading(slot)) model.ChooseImage(slot);
        };
        Children.Add(_well);

        _name = Ui.With(Ui.Text("", 12, T.Secondary), t =>
        {
            t.TextTrimming = TextTrimming.CharacterEllipsis; t.Margin = new Thickness(0, 6, 0, 0);
        });
        Children.Add(_name);

        AllowDrop = true;
        DragEnter += (_, e) => { _targeted = Paths(e).Length > 0; Refresh(); };
        DragOver += (_, e) =>
        {
            // Copy is offered only when an existing file is dragged. Otherwise the drop is
            // refused.
            e.Effects = Paths(e).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        DragLeave += (_, _) => { _targeted = false; Refresh(); };
        Drop += (_, e) =>
        {
            _targeted = false;
            // Only the first existing file is loaded; any others in the drop are ignored.
            if (Paths(e).FirstOrDefault() is { } path) model.Load(path, slot);
            e.Handled = true;
            Refresh();
        };

        // Runs on every model change, whichever slot it concerns.
        model.PropertyChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>The dragged files that exist; none when the drag holds no files.</summary>
    public static string[] Paths(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) is string[] files ? files.Where(File.Exists).ToArray() : [];

    private void Refresh()
    {
        var image = _model.Images.GetValueOrDefault(_slot);
        bool loading = _model.IsLoading(_slot);
        // Compared by reference, so the bitmap and brush are rebuilt only when a different image
        // object arrives, not on each refresh.
        if (!ReferenceEquals(image, _shown))
        {
            _shown = image;
            _picture.Background = image is null ? null
                : new ImageBrush(Imaging.Bitmap(image.Pixels)) { Stretch = Stretch.UniformToFill };
            _name.Text = image?.Name ?? "";
        }
        _spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = image is null && !loading ? Visibility.Visible : Visibility.Collapsed;
        _clear.Visibility = image is null || loading ? Visibility.Collapsed : Visibility.Visible;
        _name.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        // The dashed outline frames an empty well. During a drag with files it frames a filled one
        // too, drawn thicker in the accent colour.
        _outline.Visibility = image is null || _targeted ? Visibility.Visible : Visibility.Collapsed;
        _outline.SetResourceReference(Shape.StrokeProperty, _targeted ? T.Accent : T.WellStroke);
        _outline.StrokeThickness = _targeted ? 2.5 : 1.5;
        _well.Cursor = image is null && !loading ? Cursors.Hand : null;
    }
}
