/*
 * Builds the preview as one Grid that layers an empty drop target, a compare view with a waiting
 * spinner, a controls chip at the top, and a toast and status chip at the bottom. User input flows
 * one way into the model: segment picks, the checkbox, split drags, drops and toast clicks set
 * model properties or call model methods. Model property changes and theme changes both call
 * Refresh, which reads the model and re-sets visibilities, texts and selections. The only local
 * state is the drag-target flag and caches of the shown sources, their labels and the mode icons.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Tincture.App;

/// <summary>The preview: an empty state that invites an image, or — with both images loaded —
/// the compare view, with the source and comparison controls above it and the analysis status
/// and the last action's notice below.</summary>
public sealed class PreviewPane : Grid
{
    private readonly AppModel model;
    private readonly ContentControl emptyIcon = new() { IsTabStop = false, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Grid empty = new() { Margin = new Thickness(40),
        MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Rectangle emptyOutline = new() { RadiusX = 28, RadiusY = 28,
        StrokeDashArray = new DoubleCollection { 5, 4.5 }, StrokeThickness = 1.5, IsHitTestVisible = false };
    private readonly TextBlock emptyTitle, emptyDetail;
    private readonly Button emptyIdentity;
    private readonly CompareView compare = new() { Margin = new Thickness(30, 66, 30, 62) };
    private readonly Spinner waiting = new(24) { HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center };
    private readonly Chip controls;
    private readonly Segmented sources = new();
    private readonly Segmented styles = new();
    private readonly CheckBox withEdit;
    private readonly Border controlsDivider;
    private readonly Chip status;
    private readonly ContentControl statusIcon = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock statusText;
    private readonly Chip toast;
    private readonly TextBlock toastText;
    private readonly Button toastShow;
    /// <summary>
    /// The source list currently rendered in the sources segment, in segment order; it maps a
    /// segment index back to a PreviewSource, so it must change together with the items set on the
    /// segment.
    /// </summary>
    private PreviewSource[] shownSources = [];
    /// <summary>
    /// True while a drag carrying at least one path accepted by ImageWell.Paths hovers over the
    /// pane; Refresh uses it to accent the empty-state outline.
    /// </summary>
    private bool targeted;
    /// <summary>
    /// Labels as last rendered per shown source, compared in Refresh so the segment is rebuilt when
    /// a label changes even though the source list stays the same.
    /// </summary>
    private readonly Dictionary<PreviewSource, string> labelFor = new();
    /// <summary>
    /// One icon element per mode, built on first use and reused afterwards, so the ReferenceEquals
    /// check in Refresh can skip reassigning the same element.
    /// </summary>
    private readonly Dictionary<Mode, FrameworkElement> modeIcons = new();
    /// <summary>
    /// The spinner and sparkles are single instances swapped in and out of statusIcon, never
    /// recreated.
    /// </summary>
    private readonly Spinner spinner = new(14);
    private readonly FrameworkElement sparkles = Icons.Make("sparkles", 15, "T.Accent", thickness: 1.6);

    public PreviewPane(AppModel model)
    {
        this.model = model;
        SetResourceReference(BackgroundProperty, "T.Backdrop");
        ClipToBounds = true;

        // --- the large empty state ---
        empty.Children.Add(emptyOutline);
        var content = new StackPanel { Margin = new Thickness(48), HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(emptyIcon);
        emptyTitle = Ui.With(Ui.Text("", 20, "T.Text", FontWeights.SemiBold), t =>
        {
            t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new Thickness(0, 16, 0, 0);
            t.FontFamily = Theme.UiDisplay;
        });
        content.Children.Add(emptyTitle);
        emptyDetail = Ui.With(Ui.Text("", 13.5, "T.Secondary"), t =>
        {
            t.TextAlignment = TextAlignment.Center; t.TextWrapping = TextWrapping.Wrap;
            t.MaxWidth = 440; t.Margin = new Thickness(0, 14, 0, 0);
        });
        content.Children.Add(emptyDetail);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) };
        buttons.Children.Add(Ui.AccentButton("Choose Image…", onClick: () => model.OpenImage()));
        emptyIdentity = new Button { Content = Ui.Text("Save Identity HALD…", 14, "T.Text"),
            Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(10, 0, 0, 0) };
        emptyIdentity.Click += (_, _) => model.SaveIdentityHald();
        buttons.Children.Add(emptyIdentity);
        content.Children.Add(buttons);
        empty.Children.Add(content);
        Children.Add(empty);

        // --- the comparison ---
        compare.SplitChanged += v => model.Split = v;
        Children.Add(compare);
        Children.Add(waiting);

        // --- controls ---
        var recipe = new StackPanel { Orientation = Orientation.Horizontal };
        // The segment reports a bare index, mapped through shownSources; an index outside the
        // list, such as -1, changes nothing.
        sources.SelectionChanged += index =>
        {
            if (index >= 0 && index < shownSources.Length)
                model.PreviewSource = shownSources[index];
        };
        recipe.Children.Add(sources);
        controlsDivider = new Border { Width = 1, Height = 18, Margin = new Thickness(10, 0, 10, 0) };
        controlsDivider.SetResourceReference(Border.BackgroundProperty, "T.Divider");
        recipe.Children.Add(controlsDivider);
        // Items go in the order Split, Original, Graded, and the casts between segment index and
        // CompareStyle in both directions rely on that order matching the enum's values.
        styles.SetItems(new[] { CompareStyle.Split, CompareStyle.Original, CompareStyle.Graded }
            .Select(s => ((UIElement)Icons.Make(CompareText.Symbol(s), 16, "T.Text", thickness: 1.6), CompareText.Title(s))));
        styles.SelectionChanged += index => model.CompareStyle = (CompareStyle)index;
        recipe.Children.Add(styles);
        withEdit = new CheckBox { Content = Ui.Text("Compare with your edit", 13, "T.Text"),
            Margin = new Thickness(14, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Show your real edit on the left instead of the original, to judge how closely the LUT reproduces it" };
        // Click is raised by user interaction, not by Refresh setting IsChecked, so syncing the
        // box from the model does not write back into it.
        withEdit.Click += (_, _) => model.CompareWithAfter = withEdit.IsChecked == true;
        recipe.Children.Add(withEdit);
        controls = new Chip(recipe, 8, 6) { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 12, 0, 0) };
        Children.Add(controls);

        // --- live analysis status ---
        var bar = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };

        // A toast sits above the status line and says what the last action did.
        var toastContent = new StackPanel { Orientation = Orientation.Horizontal };
        toastContent.Children.Add(new Grid { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            Children = { new Ellipse { Fill = new SolidColorBrush(Color.FromRgb(52, 199, 89)) }, Icons.Make("check", 18, "T.Text", Brushes.White, 2.4) } });
        toastText = Ui.With(Ui.Text("", 13.5, "T.Text"), t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center; t.MaxWidth = 520; t.TextWrapping = TextWrapping.Wrap;
        });
        toastContent.Children.Add(toastText);
        toastShow = new Button { Content = Ui.Text("Show in Folder", 12.5, "T.Text"),
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center };
        // The path is read from the model when clicked, so the button acts on the toast currently
        // shown; a toast without a path does nothing.
        toastShow.Click += (_, _) => { if (this.model.Toast?.Path is { } path) AppModel.ShowInFolder(path); };
        toastContent.Children.Add(toastShow);
        toast = new Chip(toastContent, 14, 8) { Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Center };
        // A left-button release on the toast clears model.Toast, which Refresh then hides; an
        // event whose OriginalSource is a Button is skipped.
        toast.MouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is not Button) this.model.Toast = null;
        };
        bar.Children.Add(toast);

        var statusContent = new StackPanel { Orientation = Orientation.Horizontal };
        statusIcon.Margin = new Thickness(0, 0, 8, 0);
        statusContent.Children.Add(statusIcon);
        statusText = Ui.With(Ui.Text("", 13.5, "T.Text"), t => t.VerticalAlignment = VerticalAlignment.Center);
        statusContent.Children.Add(statusText);
        status = new Chip(statusContent, 14, 7) { HorizontalAlignment = HorizontalAlignment.Center };
        // A polite live region lets screen readers announce new status text without interrupting
        // what they are reading.
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        bar.Children.Add(status);
        Children.Add(bar);

        // --- drag a still onto the preview ---
        AllowDrop = true;
        // Refresh runs right away so the outline switches to the accent colour as soon as an
        // acceptable drag enters.
        DragEnter += (_, e) => { targeted = ImageWell.Paths(e).Length > 0; Refresh(); };
        DragOver += (_, e) =>
        {
            // Handled stops the event from routing further, so this effect decides the cursor:
            // Copy when a usable path is present, None otherwise.
            e.Effects = ImageWell.Paths(e).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        DragLeave += (_, _) => { targeted = false; Refresh(); };
        Drop += (_, e) =>
        {
            targeted = false;
            // Only the first usable path is loaded, into the model's DropSlot; further paths are
            // ignored, and with none nothing loads but Refresh still clears the accent.
            if (ImageWell.Paths(e).FirstOrDefault() is { } path) model.Load(path, model.DropSlot);
            Refresh();
        };

        // Every property change, whatever its name, triggers a full Refresh.
        model.PropertyChanged += (_, _) => Refresh();
        Theme.Changed += Refresh;
        // Brings the pane in line with the model's state before any change event arrives.
        Refresh();
    }

    /// <summary>
    /// Rebuilds the pane's whole appearance from the model and the targeted flag, so it can run any
    /// number of times; reference, sequence and label comparisons avoid swapping elements or
    /// rebuilding segments when nothing changed.
    /// </summary>
    public void Refresh()
    {
        var m = model;
        bool showEmpty = m.ShowsEmptyState;
        empty.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        controls.Visibility = showEmpty ? Visibility.Collapsed : Visibility.Visible;

        if (showEmpty)
        {
            // The first refresh in a given mode builds a 54-pixel icon and stores it; later
            // refreshes in that mode reuse the stored element.
            if (!modeIcons.TryGetValue(m.Mode, out var icon)) modeIcons[m.Mode] = icon = Icons.Make(ModeText.Symbol(m.Mode), 54, "T.Accent", thickness: 1);
            if (!ReferenceEquals(emptyIcon.Content, icon)) emptyIcon.Content = icon;
            emptyTitle.Text = ModeText.EmptyTitle(m.Mode); emptyDetail.Text = ModeText.EmptyDetail(m.Mode);
            // The identity HALD button is offered only in Hald mode.
            emptyIdentity.Visibility = m.Mode == Mode.Hald ? Visibility.Visible : Visibility.Collapsed;
            // A resource reference rather than a fixed brush, so a theme change recolours the
            // outline.
            emptyOutline.SetResourceReference(Shape.StrokeProperty, targeted ? "T.Accent" : "T.WellStroke");
            // The accent ring is the strongest single cue that the drop will land, so it gets the heavier weight too.
            emptyOutline.StrokeThickness = targeted ? 2.5 : 1.5;
        }

        // With both images loaded, the compare view takes over.
        var graded = m.PreviewGraded;
        var original = m.CompareImage;
        // Comparison needs the non-empty state plus both images; with one still null, for example
        // a graded preview not yet produced, the spinner shows instead.
        bool comparing = !showEmpty && graded != null && original != null;
        compare.Visibility = comparing ? Visibility.Visible : Visibility.Collapsed;
        waiting.Visibility = !showEmpty && !comparing ? Visibility.Visible : Visibility.Collapsed;

        if (comparing)
        {
            compare.Original = original; compare.Graded = graded; compare.Comparison = m.CompareStyle;
            compare.Split = m.Split; compare.OriginalLabel = m.CompareLabel;
            // Requests a redraw once all five properties are set, so the view paints the new
            // images, style, split and label together.
            compare.InvalidateVisual();
        }
        var sourceIDs = m.AvailablePreviewSources;
        // Rebuilds when the source list differs in content or order, or when any label differs
        // from the one last rendered; for example the same two sources with one renamed still
        // rebuild.
        if (!sourceIDs.SequenceEqual(shownSources) || sourceIDs.Any(s => !Equals(m.Label(s), labelFor.GetValueOrDefault(s))))
        {
            shownSources = sourceIDs; labelFor.Clear();
            foreach (var source in sourceIDs) labelFor[source] = m.Label(source);
            sources.SetItems(sourceIDs.Select(s => ((UIElement)Ui.Text(m.Label(s), 13, "T.Text"),
                (string?)m.Label(s))));
        }
        // IndexOf gives -1 when the model's source is not among those shown; animation is off so
        // syncing from the model does not animate.
        sources.Select(Array.IndexOf(shownSources, m.PreviewSource), animate: false);
        styles.Select((int)m.CompareStyle, animate: false);
        // The edit comparison is offered only in Edit mode, previewing the input, with an
        // EditAfter image loaded.
        bool offerSplit = m.Mode == Mode.Edit && m.PreviewSource == PreviewSource.Input && m.Images.ContainsKey(Slot.EditAfter);
        withEdit.Visibility = offerSplit ? Visibility.Visible : Visibility.Collapsed;
        // Mirrors the model even while the box is hidden.
        withEdit.IsChecked = m.CompareWithAfter;

        // Work is in progress while the Busy count is positive or any image is still loading.
        bool working = m.Busy > 0 || m.AnyLoading;
        string? text = m.StatusText;
        // The status chip shows while working or when the model has status text, and collapses
        // when neither holds.
        status.Visibility = working || text != null ? Visibility.Visible : Visibility.Collapsed;
        var statusSymbol = working ? spinner : sparkles;
        if (!ReferenceEquals(statusIcon.Content, statusSymbol)) statusIcon.Content = statusSymbol;
        // While working, "Analysing…" replaces any status text from the model.
        statusText.Text = working ? "Analysing…" : (text ?? "");

        toast.Visibility = m.Toast == null ? Visibility.Collapsed : Visibility.Visible;
        toastText.Text = m.Toast?.Message ?? "";
        // The Show in Folder button appears only when the toast carries a path.
        toastShow.Visibility = m.Toast?.Path == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
