using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tincture.App;

/// <summary>The workbench window: header, sidebar, preview, inspector.</summary>
public sealed class MainWindow : Window
{
    readonly AppModel _model;
    readonly Settings _settings;
    readonly ColumnDefinition _inspectorColumn;
    readonly Inspector _inspector;
    readonly GridSplitter _inspectorSplitter;
    readonly Button _adjustments;
    readonly MenuItem _adjustmentsItem;
    readonly Dictionary<Mode, MenuItem> _modeItems = [];

    public MainWindow(AppModel model)
    {
        _settings = Settings.Load();
        _model = model;
        Title = "Tincture";
        Width = 1380;
        Height = 860;
        MinWidth = 1080;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Theme.Ui;
        UseLayoutRounding = true;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico"));
        SetResourceReference(BackgroundProperty, "T.Window");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        var root = new DockPanel();

        // Header: the Adjustments toggle, Export, then File / Mode / View / Help.
        var header = new DockPanel { Margin = new Thickness(4, 2, 8, 2) };
        _adjustments = new Button { Content = Icons.Make("sliders", 16, "T.Text"), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Show or hide the adjustments (Ctrl+Alt+A)", VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_adjustments, "Adjustments");
        // The inspector counts as hidden exactly when its column width is 0, because ShowInspector
        // sets 0 on hide and 324 on show; the menu item and Ctrl+Alt+A use the same test.
        _adjustments.Click += (_, _) => ShowInspector(_inspectorColumn.Width.Value == 0);
        DockPanel.SetDock(_adjustments, Dock.Right);
        header.Children.Add(_adjustments);
        var export = Ui.AccentButton("Export LUT", "export", () => _model.Export());
        export.ToolTip = "Export the LUT (Ctrl+E)";
        export.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(export, Dock.Right);
        header.Children.Add(export);
        var bar = new Menu { Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
        var file = new MenuItem { Header = "_File" };
        file.Items.Add(Item("_Open Image…", "Ctrl+O", () => _model.OpenImage()));
        file.Items.Add(new Separator());
        file.Items.Add(Item("_Export LUT…", "Ctrl+E", () => _model.Export()));
        file.Items.Add(Item("Save _Identity HALD…", "Ctrl+Shift+H", () => _model.SaveIdentityHald()));
        file.Items.Add(new Separator());
        file.Items.Add(Item("E_xit", "Alt+F4", Close));
        bar.Items.Add(file);
        var mode = new MenuItem { Header = "_Mode" };
        for (int i = 0; i < ModeText.All.Length; i++)
        {
            var m = ModeText.All[i];
            var item = Item(ModeText.Title(m).Replace("&", "&&"), $"Ctrl+{i + 1}", () => _model.Mode = m);
            // The current mode is shown by RefreshTitle setting the item semi-bold, not by a check
            // mark.
            item.IsCheckable = false;
            _modeItems[m] = item;
            mode.Items.Add(item);
        }
        mode.Items.Add(new Separator());
        mode.Items.Add(Item("_Reset Adjustments", "Ctrl+Shift+R", () => _model.ResetAdjustments()));
        bar.Items.Add(mode);
        var view = new MenuItem { Header = "_View" };
        _adjustmentsItem = Item("_Adjustments", "Ctrl+Alt+A", () => ShowInspector(_inspectorColumn.Width.Value == 0));
        _adjustmentsItem.IsChecked = true;
        view.Items.Add(_adjustmentsItem);
        bar.Items.Add(view);
        var help = new MenuItem { Header = "_Help" };
        help.Items.Add(Item("Tincture _User Manual", "F1", OpenManual));
        help.Items.Add(new Separator());
        help.Items.Add(Item("_About Tincture", null, () => new AboutWindow { Owner = this }.ShowDialog()));
        bar.Items.Add(help);
        header.Children.Add(bar);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Sidebar | preview | inspector, with hairline dividers.
        var grid = new Grid();
        // Column indexes are fixed: 0 sidebar, 1 splitter, 2 preview, 3 splitter, 4 inspector. The
        // Grid.SetColumn calls below rely on this order, and the sidebar takes column 0 by
        // default.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(268), MinWidth = 240, MaxWidth = 330 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // MinWidth starts at 0 so the column can collapse to nothing; ShowInspector raises it to
        // 300 only while the inspector is shown.
        _inspectorColumn = new ColumnDefinition { Width = new GridLength(324), MinWidth = 0, MaxWidth = 420 };
        grid.ColumnDefinitions.Add(_inspectorColumn);

        var sidebar = new Sidebar(model);
        grid.Children.Add(sidebar);
        var sidebarSplitter = Splitter(); Grid.SetColumn(sidebarSplitter, 1); grid.Children.Add(sidebarSplitter);
        var center = new PreviewPane(model); Grid.SetColumn(center, 2); grid.Children.Add(center);
        _inspectorSplitter = Splitter(); Grid.SetColumn(_inspectorSplitter, 3); grid.Children.Add(_inspectorSplitter);
        _inspector = new Inspector(model); Grid.SetColumn(_inspector, 4); grid.Children.Add(_inspector);
        root.Children.Add(grid);
        Content = root;

        // Keyboard: Ctrl+O/E/Shift+H, Ctrl+1–4, Ctrl+Shift+R.
        Bind(Key.O, ModifierKeys.Control, () => _model.OpenImage());
        Bind(Key.E, ModifierKeys.Control, () => _model.Export());
        Bind(Key.H, ModifierKeys.Control | ModifierKeys.Shift, () => _model.SaveIdentityHald());
        Bind(Key.R, ModifierKeys.Control | ModifierKeys.Shift, () => _model.ResetAdjustments());
        Bind(Key.A, ModifierKeys.Control | ModifierKeys.Alt, () => ShowInspector(_inspectorColumn.Width.Value == 0), notWhileTyping: true);
        Bind(Key.F1, ModifierKeys.None, OpenManual);
        // These arrays and the loop bound assume ModeText.All has at least four modes, in the
        // Ctrl+1 to Ctrl+4 order the Mode menu shows.
        Key[] digits = [Key.D1, Key.D2, Key.D3, Key.D4], numpad = [Key.NumPad1, Key.NumPad2, Key.NumPad3, Key.NumPad4];
        for (int i = 0; i < 4; i++)
        {
            // m is declared inside the loop, so each lambda captures its own mode rather than the
            // last one.
            var m = ModeText.All[i];
            Bind(digits[i], ModifierKeys.Control, () => _model.Mode = m);
            Bind(numpad[i], ModifierKeys.Control, () => _model.Mode = m);
        }

        model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppModel.Mode)) RefreshTitle(); };
        RefreshTitle();
        // Place the window first, then set the inspector visibility so the restored placement sees
        // the full width.
        RestorePlacement();
        FitToWorkArea();
        // During a capture the saved hidden state is ignored, so captures always include the
        // inspector.
        if (_settings.InspectorHidden && !AppModel.Capturing) ShowInspector(false);
        // Remember placement when the window closes.
        Closing += (_, _) => SavePlacement();
        // During a capture, the window is placed before its HWND is shown, at a deterministic position.
        SourceInitialized += (_, _) => PlaceCaptureWindow();
        // Once the window has loaded, clear keyboard focus.
        Loaded += (_, _) => Keyboard.ClearFocus();
    }

    void RefreshTitle()
    {
        Title = $"{ModeText.Title(_model.Mode)} - Tincture";
        foreach (var (m, item) in _modeItems) item.FontWeight = m == _model.Mode ? FontWeights.SemiBold : FontWeights.Normal;
    }

    static MenuItem Item(string header, string? gesture, Action click)
    {
        // InputGestureText is only the label shown beside the item; the keys themselves work
        // through Bind.
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>Register a keyboard shortcut via a command binding.</summary>
    /// <param name="notWhileTyping">When true, the shortcut stands down while a text field has focus.</param>
    void Bind(Key key, ModifierKeys modifiers, Action action, bool notWhileTyping = false)
    {
        // Each shortcut gets its own RoutedCommand, so a binding runs only the action it was
        // registered with.
        var command = new RoutedCommand();
        CommandBindings.Add(new CommandBinding(command, (_, _) => action(), (_, args) =>
            args.CanExecute = !notWhileTyping || Keyboard.FocusedElement is not TextBoxBase));
        InputBindings.Add(new KeyBinding(command, key, modifiers));
    }

    /// <summary>A divider: a transparent 7 px hit strip with a centred 1 px hairline.</summary>
    static GridSplitter Splitter()
    {
        var line = new FrameworkElementFactory(typeof(Border)); line.SetValue(WidthProperty, 1.0);
        line.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        line.SetResourceReference(Border.BackgroundProperty, "T.Divider");
        var strip = new FrameworkElementFactory(typeof(Grid));
        strip.SetValue(Panel.BackgroundProperty, Brushes.Transparent); strip.AppendChild(line);
        var splitter = new GridSplitter
        {
            Width = 7, Margin = new Thickness(-3, 0, -3, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext, Focusable = false, Cursor = Cursors.SizeWE,
            Template = new ControlTemplate(typeof(GridSplitter)) { VisualTree = strip }
        };
        // The strip overhangs the neighbouring columns, so it is drawn above them and receives
        // mouse input there.
        Panel.SetZIndex(splitter, 10);
        return splitter;
    }

    /// <summary>Show or hide the inspector pane by collapsing its column and the splitter. The
    /// hidden state is remembered, except during a screenshot capture.</summary>
    void ShowInspector(bool show)
    {
        // Showing always restores the 324 px width; a width set by dragging the splitter is not
        // kept after hiding.
        _inspectorColumn.Width = new GridLength(show ? 324 : 0);
        _inspectorColumn.MinWidth = show ? 300 : 0;
        _inspector.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _inspectorSplitter.Visibility = _inspector.Visibility;
        _adjustmentsItem.IsChecked = show;
        // Each toggle writes the settings at once.
        if (!AppModel.Capturing) { _settings.InspectorHidden = !show; _settings.Save(); }
    }

    /// <summary>The user manual, shipped as a PDF next to the program and opened in the user’s PDF viewer.</summary>
    void OpenManual()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Tincture User Manual.pdf");
        if (!File.Exists(path))
        {
            AppModel.Alert("User manual not found", "The manual is installed with Tincture’s setup, next to Tincture.exe.");
            return;
        }
        // UseShellExecute is needed to open a document in its associated application; with no such
        // application Process.Start throws Win32Exception.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Win32Exception ex) { AppModel.Alert("Couldn’t open the user manual", ex.Message); }
    }

    /// <summary>Give the window the saved size and position if they are sane, and restore a
    /// maximised state.</summary>
    void RestorePlacement()
    {
        // Restore runs only when the saved bounds are exactly four numbers; anything else keeps
        // the centred default.
        if (AppModel.Capturing || _settings.WindowBounds is not [double left, double top, double width, double height]) return;
        // Only trust the saved position if it lies on the virtual screen — a window restored
        // with an off-screen edge cannot be dragged, resized, or closed.
        double minVisibleX = SystemParameters.VirtualScreenLeft;
        // The window is rejected if its right edge lies left of the virtual screen, its top lies
        // above it, or its left edge is less than 80 px from its right end. For example, on a 1920
        // px screen starting at 0, a left of 1850 is rejected (1850 > 1840).
        if (left + width < minVisibleX || top < SystemParameters.VirtualScreenTop ||
            left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80)
            return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left; Top = top;
        // Width and height are raised to the minimums, so saved values below them cannot shrink
        // the window further.
        Width = Math.Max(width, MinWidth); Height = Math.Max(height, MinHeight);
        // Maximise after the bounds are set, so that un-maximising returns the window to the saved
        // bounds.
        if (_settings.WindowMaximised) WindowState = WindowState.Maximized;
    }

    /// <summary>Keep the window inside the work area, and centre the initial placement.</summary>
    void FitToWorkArea()
    {
        var area = SystemParameters.WorkArea;
        // The minimums are lowered first because WPF lets MinWidth and MinHeight win over Width
        // and Height; without this the window could not shrink below 1080 × 680 on a smaller work
        // area.
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        if (WindowStartupLocation == WindowStartupLocation.CenterScreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is centred on the work area, not the whole screen: a 1920 px wide area
            // and a 1380 px window give Left = 270.
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }
        else Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    /// <summary>Remember the restore bounds and maximised state for the next launch (not while a
    /// screenshot capture is running).</summary>
    void SavePlacement()
    {
        if (AppModel.Capturing) return;
        // RestoreBounds gives the normal-state bounds even while maximised, and it is Empty if the
        // window has no bounds to report.
        var bounds = RestoreBounds;
        if (bounds.IsEmpty) return;
        _settings.WindowBounds = [bounds.Left, bounds.Top, bounds.Width, bounds.Height];
        _settings.WindowMaximised = WindowState == WindowState.Maximized;
        _settings.Save();
    }

    /// <summary>During a capture, size and place the window before it is shown — at the top-left
    /// of the work area, optionally sized by TINCTURE_WINDOW=WxH.</summary>
    void PlaceCaptureWindow()
    {
        if (!AppModel.Capturing) return;
        if (Environment.GetEnvironmentVariable("TINCTURE_WINDOW") is { } size)
        {
            // "1280x800" gives [1280, 800]. A part that does not parse becomes 0, and the check
            // below then rejects it, as it does any count other than two.
            double[] dims = [.. size.Split('x').Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0)];
            if (dims is [> 0, > 0]) { Width = dims[0]; Height = dims[1]; }
        }
        var area = SystemParameters.WorkArea;
        // Sizes from the variable are also clamped to the work area.
        Width = Math.Min(Width, area.Width); Height = Math.Min(Height, area.Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = area.Left; Top = area.Top;
    }

    // ===== Self-capture: renders the real window on its actual desktop =====
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);

    /// <summary>Save the window's own rendering as a PNG, captured through the window itself with
    /// PrintWindow rather than from the screen.</summary>
    public async Task Snapshot(string path)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // If the window rectangle cannot be read, no file is written.
        if (!GetWindowRect(hwnd, out RECT r)) return;
        // Park the pointer well outside any control so no tooltip opens over the capture, then let
        // a tooltip that may already be showing go.
        SetCursorPos(r.Right + 40, r.Bottom - 40);
        // The delay gives an open tooltip time to close, and the ApplicationIdle no-op waits until
        // pending layout and rendering have run.
        await Task.Delay(400);
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // r includes the invisible resize borders; crop to DWM’s visible frame bounds.
        if (DwmGetWindowAttribute(hwnd, 9, out RECT v, Marshal.SizeOf<RECT>()) != 0) v = r;
        // The bitmap covers the full window rectangle because PrintWindow draws all of it; the
        // crop offsets are v minus r. For example, r.Left 100 and v.Left 107 give a crop x of 7.
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        IntPtr screenDc = GetDC(IntPtr.Zero), memDc = CreateCompatibleDC(screenDc);
        IntPtr dib = CreateCompatibleBitmap(screenDc, w, h), old = SelectObject(memDc, dib);
        try
        {
            PrintWindow(hwnd, memDc, 2); // PW_RENDERFULLCONTENT
            var crop = new Int32Rect(v.Left - r.Left, v.Top - r.Top, v.Right - v.Left, v.Bottom - v.Top);
            // GDI leaves the alpha byte undefined; the window is opaque, so drop to Bgr24.
            var source = new FormatConvertedBitmap(System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(dib, IntPtr.Zero, crop,
                BitmapSizeOptions.FromEmptyOptions()), PixelFormats.Bgr24, null, 0);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(source));
            // File.Create replaces any existing file at path.
            using var stream = File.Create(path);
            png.Save(stream);
        }
        finally { SelectObject(memDc, old); DeleteObject(dib); DeleteDC(memDc); ReleaseDC(IntPtr.Zero, screenDc); }
    }
}
