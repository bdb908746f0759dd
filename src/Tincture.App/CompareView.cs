/*
 * Shows a fitted, centred photograph in one of three modes. Original shows the unmodified bitmap
 * alone, Graded shows the graded one alone, and Split shows the original over the left part of the
 * graded image up to a divider. OnRender works out the on-screen image rectangle and stores it,
 * and the mouse and key handlers use it to turn pointer positions into Split. Mouse-down focuses
 * and captures the element, moves drag while it is captured, and mouse-up releases it. Every
 * change to Split repaints the view and raises SplitChanged with the new fraction.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tincture.App;

/// <summary>The same photograph before and after the look, either alone or split
/// by a divider that can be dragged with the mouse or moved with the arrow keys.</summary>
public sealed class CompareView : FrameworkElement
{
    public BitmapSource? Original { get; set; }
    public BitmapSource? Graded { get; set; }
    public CompareStyle Comparison { get; set; }
    /// <summary>
    /// Fraction of the image width, counted from the left, that shows the original; the drag and
    /// arrow-key handlers keep it within 0 to 1, but the setter does not clamp.
    /// </summary>
    public double Split { get; set; } = 0.5;
    /// <summary>The word for the unmodified side — "Original" by default.</summary>
    public string OriginalLabel { get; set; } = "Original";
    public event Action<double>? SplitChanged;
    /// <summary>
    /// Image rectangle from the last render; it is empty until a render has run, so Drag returns
    /// early before then.
    /// </summary>
    private Rect _image;

    public CompareView()
    {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        Focusable = true; FocusVisualStyle = null;
        Effect = new System.Windows.Media.Effects.DropShadowEffect {
            BlurRadius = 36, ShadowDepth = 6, Direction = 270, Opacity = 0.28 };
        System.Windows.Automation.AutomationProperties.SetName(this, "Preview");
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole element hit-testable, so mouse events arrive
        // outside the image too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (Graded is null) return;
        var size = Imaging.Fitted(new Size(Graded.PixelWidth, Graded.PixelHeight),
            new Size(ActualWidth, ActualHeight));
        // For example, a fitted size of 400×300 in a 600×300 element gives a rectangle at (100,
        // 0).
        _image = new Rect((ActualWidth - size.Width) / 2, (ActualHeight - size.Height) / 2, size.Width, size.Height);
        dc.PushClip(new RectangleGeometry(_image, 8, 8));
        // In Original mode with no Original bitmap, the graded image is shown instead.
        dc.DrawImage(Comparison == CompareStyle.Original && Original is not null ? Original : Graded, _image);
        if (Comparison == CompareStyle.Split && Original is not null)
        {
            // This clip intersects with the rounded clip; with width 400 and Split 0.25, the left
            // 100 pixels show the original.
            dc.PushClip(new RectangleGeometry(new Rect(_image.X, _image.Y, _image.Width * Split, _image.Height)));
            dc.DrawImage(Original, _image);
            dc.Pop();
        }
        dc.Pop();

        if (Comparison == CompareStyle.Split)
        {
            var x = _image.X + _image.Width * Split;
            // A 3-pixel dark band under a 2-pixel white line keeps the divider visible on light
            // and dark photos.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)), null,
                new Rect(x - 1.5, _image.Y, 3, _image.Height));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xE6, 0xff, 0xff, 0xff)), null,
                new Rect(x - 1, _image.Y, 2, _image.Height));
            var c = new Point(x, _image.Y + _image.Height / 2);
            dc.DrawEllipse(Theme.Brush("T.Chip"), new Pen(Theme.Brush("T.ChipStroke"), 1), c, 14, 14);
            // Grab-chip glyph: two chevrons pointing apart.
            var g = Geometry.Parse("M9,7 L4,12 L9,17 M15,7 L20,12 L15,17");
            // The chevron path sits in a 24-unit box; scaling by 14/24 makes it 14 pixels, and
            // translating by 7 centres it on the chip.
            dc.PushTransform(new TranslateTransform(c.X - 7, c.Y - 7));
            dc.PushTransform(new ScaleTransform(14.0 / 24, 14.0 / 24));
            dc.DrawGeometry(null, new Pen(Theme.Brush("T.Text"), 2.6)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, g);
            dc.Pop();
            dc.Pop();
        }
        if (Comparison != CompareStyle.Graded) Badge(dc, OriginalLabel, new Point(_image.X + 10, _image.Y + 10), true);
        if (Comparison != CompareStyle.Original) Badge(dc, "With LUT", new Point(_image.Right - 10, _image.Y + 10), false);
    }

    private void Badge(DrawingContext dc, string text, Point at, bool left)
    {
        var f = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(Theme.Ui, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 12, Theme.Brush("T.Text"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var w = f.Width + 18;
        // Left badges start at the anchor; right badges end at it, so the two never run past the
        // image's edges.
        var r = new Rect(left ? at.X : at.X - w, at.Y, w, f.Height + 8);
        dc.DrawRoundedRectangle(Theme.Brush("T.Chip"), new Pen(Theme.Brush("T.ChipStroke"), 1), r, r.Height / 2, r.Height / 2);
        dc.DrawText(f, new Point(r.X + 9, r.Y + 4));
    }

    private void Drag(Point p)
    {
        if (Comparison != CompareStyle.Split || _image.Width <= 0) return;
        // With the image at X=100 and 400 wide, a pointer at 200 gives 0.25; points past either
        // edge clamp to 0 or 1.
        Split = Math.Clamp((p.X - _image.X) / _image.Width, 0, 1);
        InvalidateVisual();
        SplitChanged?.Invoke(Split);
    }
    /// <summary>
    /// Focusing lets arrow keys reach OnKeyDown; capturing keeps the drag going when the pointer
    /// leaves the element.
    /// </summary>
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) { Focus(); CaptureMouse(); Drag(e.GetPosition(this)); }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        if (IsMouseCaptured) Drag(e.GetPosition(this));
        Cursor = Comparison == CompareStyle.Split && _image.Contains(e.GetPosition(this))
            ? System.Windows.Input.Cursors.SizeWE : null;
    }
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) => ReleaseMouseCapture();
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (Comparison == CompareStyle.Split && e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right)
        {
            // Each press moves the divider by 5% of the image width, so 20 presses cross it
            // completely.
            Split = Math.Clamp(Split + (e.Key == System.Windows.Input.Key.Right ? .05 : -.05), 0, 1);
            InvalidateVisual(); SplitChanged?.Invoke(Split); e.Handled = true;
        }
    }
}
