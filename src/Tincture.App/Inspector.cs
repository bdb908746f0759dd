/*
 * Builds the right-hand inspector as a scrolling stack of four cards (mode, analysis, fine tune,
 * export) and keeps it in step with the shared AppModel by hand. Each control's change handler
 * writes a value straight into the model, often as a changed copy of a settings record. The
 * model's PropertyChanged then calls Refresh, which writes every model value back into the
 * controls and redraws the analysis figures and stats. Writes that would echo back are skipped by
 * comparing with the model first. A change of InspectorTarget also scrolls the matching card into
 * view once layout has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Tincture.Core;

namespace Tincture.App;

/// <summary>The right-hand inspector. One card per stage of the pipeline, so Tone, Cast, palette
/// colours and tint bands sit beside the swatches and the curve they produce — nothing is more than
/// a card away from the thing it drives.</summary>
public sealed class Inspector : ScrollViewer
{
    /// <summary>
    /// The single source of truth: controls write into it, and every PropertyChanged redraws the
    /// whole panel from it.
    /// </summary>
    private readonly AppModel _model;
    /// <summary>
    /// Holds only the sliders of the current mode; Refresh empties and refills it when the mode
    /// changes, reusing the same slider instances.
    /// </summary>
    private readonly StackPanel _modeSliders = new();
    private readonly NeutralCurvesView _curves = new();
    private readonly TintWheelView _wheel = new();
    private readonly PaletteStrip _paletteStrip = new();
    private readonly StackPanel _stats = new();
    private readonly Card _modeCard;
    private readonly Card _analysisCard;
    private readonly Card _fineTuneCard;
    private readonly Card _exportCard;
    private readonly ValueSlider _intensity;
    private readonly ValueSlider _tone, _cast, _colourfulness, _palette;
    private readonly ValueSlider _matchTone, _matchColour;
    private readonly ValueSlider _smoothing;
    private readonly ValueSlider _temperature, _tint, _contrast, _saturation;
    private readonly TextBox _name;
    private readonly ComboBox _format;
    private readonly Segmented _grid = new();
    private readonly TextBlock _compatibility;
    /// <summary>
    /// Starts null, so the first Refresh always differs from the model's mode and builds the mode
    /// card's sliders.
    /// </summary>
    private Mode? _shownMode;
    private readonly StackPanel _paletteBlock;
    private readonly Button _fineTuneReset;
    /// <summary>
    /// The last rendered stats rows joined into one string, so RefreshStats can skip rebuilding
    /// rows whose text has not changed.
    /// </summary>
    private string _statsKey = "";

    public Inspector(AppModel model)
    {
        _model = model;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        SetResourceReference(BackgroundProperty, T.Window); // below the shaded card panels it sits on
        Focusable = false; // arrow keys belong to the sliders and combo boxes inside
        FocusVisualStyle = null;

        var stack = new StackPanel { Margin = new Thickness(14) };
        // Range 0 to 1.5 with a default of 1.0; the handler assigns the raw double to the model
        // with no conversion.
        _intensity = new ValueSlider("Intensity", 0, 1.5, 1.0, null);
        _intensity.ValueChanged += v => _model.Intensity = v;
        _tone = new ValueSlider("Tone", 0, 1.5, 0.8, null, tooltip: "Black lift, highlight roll-off and contrast");
        // `with` builds a copy of the settings with one field changed, and assigning that copy is
        // what makes the model see a new value.
        _tone.ValueChanged += v => _model.LookSettings = _model.LookSettings with { Tone = (float)v };
        _cast = new ValueSlider("Colour cast", 0, 1.5, 1.0, null, tooltip: "The tint in shadows, mid-tones and highlights");
        _cast.ValueChanged += v => _model.LookSettings = _model.LookSettings with { ColourCast = (float)v };
        _colourfulness = new ValueSlider("Colourfulness", 0, 1.5, 0.7, null, tooltip: "How muted or vivid the look is");
        _colourfulness.ValueChanged += v => _model.LookSettings = _model.LookSettings with { Saturation = (float)v };
        _palette = new ValueSlider("Palette", 0, 1.5, 0.4, null, tooltip: "Pulls hues towards the photo’s dominant colours");
        _palette.ValueChanged += v => _model.LookSettings = _model.LookSettings with { Palette = (float)v };
        // A separate slider from the Look card's Tone, writing into MatchSettings rather than
        // LookSettings.
        _matchTone = new ValueSlider("Tone", 0, 1.5, 1.0, null, tooltip: "Match brightness and contrast");
        _matchTone.ValueChanged += v => _model.MatchSettings = _model.MatchSettings with { Tone = (float)v };
        _matchColour = new ValueSlider("Colour", 0, 1.5, 1.0, null, tooltip: "Match colour balance and saturation per tonal range");
        _matchColour.ValueChanged += v => _model.MatchSettings = _model.MatchSettings with { Colour = (float)v };
        // Smoothness spans 0.001 to 0.5; the slider's 0-to-1 position is mapped through
        // min·(max/min)^v, so v=0 gives 0.001, v=1 gives 0.5 and v=0.5 gives about 0.0224.
        const double smoothnessMin = 0.001;
        const double smoothnessMax = 0.50;
        // The default position is SmoothingPosition(0.02) = ln 20 / ln 500 ≈ 0.482, which the
        // label function shows as "Balanced" (0.34 and up, below 0.67).
        _smoothing = new ValueSlider("Smoothing", 0, 1, SmoothingPosition(0.02), null,
            tooltip: "Low follows every pixel, high irons out noise and JPEG artefacts",
            v => v < 0.34 ? "Fine" : v < 0.67 ? "Balanced" : "Smooth");
        // Inverse of SmoothingPosition. Its hard-coded 0.001 and 500 must stay equal to these
        // constants and their ratio, or slider and model drift apart.
        _smoothing.ValueChanged += v => _model.EditSmoothness = smoothnessMin * Math.Pow(smoothnessMax / smoothnessMin, v);

        var modeContent = new StackPanel();
        modeContent.Children.Add(_intensity);
        modeContent.Children.Add(_modeSliders);
        _modeCard = new Card("Look", "look", modeContent);
        stack.Children.Add(Ui.With(_modeCard, c => c.Margin = new Thickness(0, 0, 0, 14)));

        var analysisContent = new StackPanel();
        // Two equal star columns around a fixed 12-pixel gap; the wheel goes in column 2 and the
        // curves stay in the default column 0.
        var pair = new Grid();
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        var curvesFigure = Figure("Grey axis", _curves);
        pair.Children.Add(curvesFigure);
        var wheelFigure = Figure("Tint by tone", _wheel);
        Grid.SetColumn(wheelFigure, 2);
        pair.Children.Add(wheelFigure);
        analysisContent.Children.Add(pair);
        // Refresh collapses this block whenever there is no palette to show.
        _paletteBlock = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        _paletteBlock.Children.Add(Ui.With(Ui.Text("Palette", 12, T.Secondary, FontWeights.SemiBold),
            t => t.Margin = new Thickness(0, 0, 0, 5)));
        _paletteBlock.Children.Add(_paletteStrip);
        analysisContent.Children.Add(_paletteBlock);
        _stats.Margin = new Thickness(0, 12, 0, 0);
        analysisContent.Children.Add(_stats);
        _analysisCard = new Card("Analysis", "chart", analysisContent);
        stack.Children.Add(Ui.With(_analysisCard, c => c.Margin = new Thickness(0, 0, 0, 14)));

        _temperature = new ValueSlider("Temperature", -1, 1, 0, [Color.FromRgb(89, 140, 242), Color.FromRgb(250, 199, 77)], null, FormatSigned);
        _temperature.ValueChanged += v => _model.FineTune = _model.FineTune with { Temperature = (float)v };
        _tint = new ValueSlider("Tint", -1, 1, 0, [Color.FromRgb(89, 191, 102), Color.FromRgb(217, 102, 204)], null, FormatSigned);
        _tint.ValueChanged += v => _model.FineTune = _model.FineTune with { Tint = (float)v };
        _contrast = new ValueSlider("Contrast", -1, 1, 0, null, null, FormatSigned);
        _contrast.ValueChanged += v => _model.FineTune = _model.FineTune with { Contrast = (float)v };
        _saturation = new ValueSlider("Saturation", -1, 1, 0, [Color.FromRgb(140, 140, 140), Color.FromRgb(242, 89, 77)], null, FormatSigned);
        _saturation.ValueChanged += v => _model.FineTune = _model.FineTune with { Saturation = (float)v };
        var fineTuneContent = new StackPanel();
        // Every fine-tune slider gets the same 14-pixel bottom gap, the last one included.
        foreach (var slider in new[] { _temperature, _tint, _contrast, _saturation })
            fineTuneContent.Children.Add(Spaced(slider));
        _fineTuneReset = new Button { Content = Ui.Text("Reset", 12), Padding = new Thickness(8, 2, 8, 2), ToolTip = "Set the fine-tune controls back to 0" };
        // Replaces the whole FineTune with a fresh default; Refresh then disables this button
        // while FineTune reports IsNeutral.
        _fineTuneReset.Click += (_, _) => _model.FineTune = new FineTune();
        _fineTuneCard = new Card("Fine tune", "sliders", fineTuneContent, _fineTuneReset);
        stack.Children.Add(Ui.With(_fineTuneCard, c => c.Margin = new Thickness(0, 0, 0, 14)));

        var export = new StackPanel();
        _name = new TextBox { Padding = new Thickness(8, 5, 8, 5) };
        AutomationProperties.SetName(_name, "LUT name");
        // Refresh also writes _name.Text, which raises TextChanged; comparing with the model first
        // stops that write from being sent straight back.
        _name.TextChanged += (_, _) => { if (_name.Text != _model.LutName) _model.LutName = _name.Text; };
        export.Children.Add(Labelled("Name", _name, stacked: true));
        _format = new ComboBox { MinWidth = 150 };
        // One item per enum value with the value kept in Tag. Refresh finds the selected item with
        // First, which relies on every value having an item.
        foreach (var choice in Enum.GetValues<ExportChoice>())
            _format.Items.Add(new ComboBoxItem { Content = ExportText.Title(choice), Tag = choice });
        AutomationProperties.SetName(_format, "Format");
        _format.SelectionChanged += (_, _) =>
        {
            // Same echo guard as the name box: selection changes made by Refresh match the model
            // and are not written back.
            if (_format.SelectedItem is ComboBoxItem { Tag: ExportChoice choice } && choice != _model.ExportChoice)
                _model.ExportChoice = choice;
        };
        export.Children.Add(Labelled("Format", _format));
        // The order 17, 33, 65 is repeated in the SelectionChanged handler and in Refresh; an
        // index only means the same size while all three lists agree.
        _grid.SetItems(new[] { 17, 33, 65 }.Select(n => ((UIElement)Ui.With(Ui.Text(n.ToString(System.Globalization.CultureInfo.InvariantCulture), 13), t =>
        {
            t.MinWidth = 26;
            t.TextAlignment = TextAlignment.Center;
        }), $"{n}-point cube")));
        // Maps the selected index back to a point count, e.g. index 1 gives a 33-point cube.
        _grid.SelectionChanged += i => _model.ExportSize = new[] { 17, 33, 65 }[i];
        export.Children.Add(Labelled("Grid", _grid));
        _compatibility = Ui.With(Ui.Text("", 12, T.Secondary), t => { t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 10, 0, 0); });
        export.Children.Add(_compatibility);
        var exportButton = Ui.AccentButton("Export LUT…", "export", () => _model.Export(), primary: true);
        exportButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        exportButton.Margin = new Thickness(0, 12, 0, 0);
        exportButton.ToolTip = "Export the LUT (Ctrl+E)";
        export.Children.Add(exportButton);

        var photoshop = new Expander
        {
            Header = Ui.Text("Using it in Photoshop", 13),
            Margin = new Thickness(0, 10, 0, 0),
            Content = Ui.With(Ui.Text(
                "Layer › New Adjustment Layer › Color Lookup. In the Properties panel choose 3DLUT File › Load 3D LUT… and pick the .cube or .3dl file. Lower the layer’s opacity to weaken the look.",
                12, T.Secondary), t => { t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 4, 0, 0); })
        };
        export.Children.Add(photoshop);
        _exportCard = new Card("Export", "export", export);
        stack.Children.Add(_exportCard);

        Content = stack;
        // Any property change refreshes the whole panel; scrolling happens only for
        // InspectorTarget, and after Refresh so the cards are current.
        model.PropertyChanged += (_, e) =>
        {
            Refresh();
            if (e.PropertyName == nameof(AppModel.InspectorTarget))
                ScrollToTarget();
        };
        // Fills the controls from the model before any change event has arrived.
        Refresh();
    }

    /// <summary>Where a smoothness sits on the slider's 0-to-1 scale, made logarithmically: steps near the
    /// bottom stay fine and the top is reachable with a couple of drags.</summary>
    private static double SmoothingPosition(double s) => Math.Log(s / 0.001) / Math.Log(500);

    /// <summary>A value from -1 to 1 shown as a whole number from -100 to +100, with a sign when positive.</summary>
    internal static string FormatSigned(double v)
    {
        // Example: 0.256 becomes 25.6, rounded to 26 and shown as "+26"; -0.005 becomes -0.5,
        // rounded away from zero to -1; 0 shows as "0" without a sign.
        var n = (int)Math.Round(v * 100, MidpointRounding.AwayFromZero);
        return n <= 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"+{n}";
    }

    private static FrameworkElement Spaced(FrameworkElement e) =>
        Ui.With(e, x => x.Margin = new Thickness(0, 0, 0, 14));

    /// <summary>A control kept square, with its caption centred beneath it.</summary>
    private static FrameworkElement Figure(string caption, FrameworkElement content)
    {
        var stack = new StackPanel();
        // Square is what keeps the curves and wheel square at any card width.
        stack.Children.Add(new Square { Child = content });
        stack.Children.Add(Ui.With(Ui.Text(caption, 11, T.Secondary), t =>
        {
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 5, 0, 0);
        }));
        return stack;
    }

    private static FrameworkElement Labelled(string label, FrameworkElement control, bool stacked = false)
    {
        // A stacked control gets no visible label; the label is set only as its automation name,
        // and the control keeps its full width.
        if (stacked)
        {
            AutomationProperties.SetName(control, label);
            return Ui.With(control, c => c.Margin = new Thickness(0, 0, 0, 10));
        }
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var text = Ui.With(Ui.Text(label, 13), t => t.VerticalAlignment = VerticalAlignment.Center);
        // The control is docked right and added first, so the label, as the last child, fills the
        // remaining space to its left.
        control.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(control);
        row.Children.Add(text);
        return row;
    }

    private void Refresh()
    {
        var m = _model;
        // Rebuilding only on a mode change avoids clearing and re-adding sliders on every
        // unrelated model update.
        if (_shownMode != m.Mode)
        {
            _shownMode = m.Mode;
            _modeCard.TitleText.Text = ModeText.Title(m.Mode);
            _modeCard.TitleIcon.Content = Icons.Make(ModeText.Symbol(m.Mode), 17, T.Accent);
            _modeSliders.Children.Clear();
            // Hald mode gets no mode sliders, so the intensity slider drops its bottom gap there.
            _intensity.Margin = new Thickness(0, 0, 0, m.Mode == Mode.Hald ? 0 : 14);
            // Modes without an arm here, such as Hald, get an empty array and show the intensity
            // slider alone.
            var controls = m.Mode switch
            {
                Mode.Look => new[] { _tone, _cast, _colourfulness, _palette },
                Mode.Match => [_matchTone, _matchColour],
                Mode.Edit => [_smoothing],
                _ => Array.Empty<ValueSlider>(),
            };
            var list = controls.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                // The last slider gets no bottom margin so the card's own padding ends the list.
                list[i].Margin = new Thickness(0, 0, 0, i == list.Count - 1 ? 0 : 14);
                _modeSliders.Children.Add(list[i]);
            }
        }
        // Every slider is written on every refresh, the hidden modes' sliders included, so
        // switching modes shows current values straight away.
        _intensity.SetValue(m.Intensity, animate: false);
        _tone.SetValue(m.LookSettings.Tone, animate: false);
        _cast.SetValue(m.LookSettings.ColourCast, animate: false);
        _colourfulness.SetValue(m.LookSettings.Saturation, animate: false);
        _palette.SetValue(m.LookSettings.Palette, animate: false);
        _matchTone.SetValue(m.MatchSettings.Tone, animate: false);
        _matchColour.SetValue(m.MatchSettings.Colour, animate: false);
        // The scale is logarithmic, so the code’s number is the one that has to be mapped — writing the
        // raw value into a 0-to-1 slider would place it wherever that number happens to land.
        _smoothing.SetValue(SmoothingPosition(m.EditSmoothness), animate: false);
        _temperature.SetValue(m.FineTune.Temperature, animate: false);
        _tint.SetValue(m.FineTune.Tint, animate: false);
        _contrast.SetValue(m.FineTune.Contrast, animate: false);
        _saturation.SetValue(m.FineTune.Saturation, animate: false);
        _fineTuneReset.IsEnabled = !m.FineTune.IsNeutral;
        // The figures are assigned only when the model holds a different value, so an unchanged
        // curve or dot set is not reassigned.
        if (_curves.Curve != m.NeutralCurve)
            _curves.Curve = m.NeutralCurve;
        if (_wheel.Dots != m.TintDots)
            _wheel.Dots = m.TintDots;
        // The palette is shown only in Look mode; a missing analysis or palette falls back to an
        // empty array, which collapses the block.
        var palette = m.Mode == Mode.Look ? m.LookAnalysis?.Palette ?? [] : [];
        _paletteBlock.Visibility = palette.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (_paletteStrip.Palette != palette)
            _paletteStrip.Palette = palette;
        RefreshStats();
        if (_name.Text != m.LutName)
            _name.Text = m.LutName;
        // Reselects when nothing is selected, when the item has no ExportChoice tag, or when the
        // tag differs from the model.
        if (_format.SelectedItem is not ComboBoxItem { Tag: ExportChoice fmt } ||
            fmt != m.ExportChoice)
        {
            _format.SelectedItem = _format.Items.Cast<ComboBoxItem>()
                .First(i => (ExportChoice)i.Tag == m.ExportChoice);
        }
        var sizes = new[] { 17, 33, 65 };
        _grid.Select(Array.IndexOf(sizes, m.ExportSize), animate: false);
        // HALD export has a fixed size, so the grid is disabled, dimmed to 0.45 opacity, and the
        // text below says 64-point.
        _grid.IsEnabled = m.ExportChoice != ExportChoice.Hald;
        _grid.Opacity = _grid.IsEnabled ? 1 : 0.45;
        var formats = ExportText.Formats(m.ExportChoice);
        var size = m.ExportChoice == ExportChoice.Hald ? "a 64-point cube" : $"a {m.ExportSize}-point cube";
        // With several output formats one combined sentence is shown; otherwise the single
        // format's compatibility line, e.g. ExportSize 33 gives "Saves a 33-point cube."
        _compatibility.Text = formats.Length > 1
            ? $"Writes .cube, .3dl and HALD .png files ({size} for .cube and .3dl)."
            : $"Works in {LutFormats.Compatibility(formats[0])}. Saves {size}.";
    }

    private void RefreshStats()
    {
        // Example: 0.047 becomes 4.7, rounded away from zero to 5, shown as "5%".
        static string Percent(float v) => Math.Round(v * 100, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        var m = _model;
        var rows = new List<(string, string)>();
        if (m.Mode == Mode.Look && m.LookAnalysis is { } a)
        {
            // Contrast is a ratio around 1: 1.12 shows as "+12%", 0.95 as "-5%" and exactly 1 as
            // "0%".
            var contrast = (int)Math.Round((a.Contrast - 1) * 100f, MidpointRounding.AwayFromZero);
            rows.Add(("Black point", Percent(a.BlackLevel)));
            rows.Add(("White point", Percent(a.WhiteLevel)));
            rows.Add(("Contrast", contrast > 0 ? $"+{contrast}%" : $"{contrast}%"));
            rows.Add(("Colourfulness", Percent(a.Saturation)));
        }
        if (m.Mode == Mode.Edit && m.EditFit is { } f)
        {
            // The fit's RMS error, always with two decimals and a "levels" suffix.
            rows.Add(("Fit error", f.RmsError.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " levels"));
            rows.Add(("Cube covered", Percent(f.Coverage)));
        }
        // The tuples' text forms joined together cover every label and value, so any change in the
        // displayed text changes the key.
        var key = string.Join("|", rows);
        if (key == _statsKey)
            return;
        _statsKey = key;
        _stats.Children.Clear();
        // The whole stats area is hidden when the current mode produced no rows.
        _stats.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (label, value) in rows)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // A fixed 110-pixel label column lines the values up across rows.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(Ui.Text(label, 12, T.Secondary));
            var text = Ui.With(Ui.Text(value, 12, T.Text), t => t.FontFeatures());
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            _stats.Children.Add(row);
        }
    }

    /// <summary>Scrolls a section into view after it opens. The layout has to have settled first, or
    /// the card has not been placed yet.</summary>
    private void ScrollToTarget()
    {
        // Unknown or null targets match no card and leave the scroll position alone.
        FrameworkElement? card = _model.InspectorTarget switch
        {
            "mode" => _modeCard, "analysis" => _analysisCard, "finetune" => _fineTuneCard, "export" => _exportCard, _ => null
        };
        if (card is null)
            return;
        // Deferred at Loaded priority so pending layout runs first; UpdateLayout then makes sure
        // the card has a position before it is measured.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateLayout();
            // The card's offset within the content stack is the scroll offset that brings it to
            // the top; 14 leaves the stack's margin above it, and Math.Max keeps the first card
            // from asking for a negative offset.
            var y = card.TransformToAncestor((Visual)Content)
                .Transform(new Point()).Y;
            ScrollToVerticalOffset(Math.Max(0, y - 14));
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
