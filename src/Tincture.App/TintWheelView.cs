using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tincture.Core;

namespace Tincture.App;

/// <summary>ab chromaticity wheel with the grey axis at the centre, marked by a cross,
/// and one labelled dot per tint. The wheel's rim is ±0.06 in a and b; dots further
/// out are pinned just inside the rim.</summary>
public sealed class TintWheelView : FrameworkElement
{
    private const float Reach = 0.06f;
    private static BitmapSource? _wheel;
    public TintDot[] Dots { get => _dots; set { _dots = value; InvalidateVisual(); } }
    private TintDot[] _dots = [];
    public TintWheelView() => System.Windows.Automation.AutomationProperties.SetName(this, "Tint wheel");

    private static BitmapSource Wheel()
    {
        if (_wheel is not null) return _wheel;
        const int n = 256;
        var px = new byte[n * n * 4];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            double u = (x + .5) / n * 2 - 1, v = (y + .5) / n * 2 - 1, r = Math.Sqrt(u * u + v * v);
            int i = (y * n + x) * 4;
            if (r > 1) continue;
            float h = (float)-Math.Atan2(v, u); // flip v: y points down on screen, b points up
            var lab = new Vector3(.72f, .13f * MathF.Cos(h), .13f * MathF.Sin(h));
            var rgb = ColorMath.OklabToSrgb(lab);
            var mixed = Vector3.Lerp(new Vector3(.5f), rgb, (float)r);
            var edge = Math.Clamp((1 - r) * n / 2, 0, 1);
            px[i]     = (byte)(mixed.Z * 255 * edge);
            px[i + 1] = (byte)(mixed.Y * 255 * edge);
            px[i + 2] = (byte)(mixed.X * 255 * edge);
            px[i + 3] = (byte)(255 * edge);
        }
        var bmp = BitmapSource.Create(n, n, 96, 96, PixelFormats.Pbgra32, null, px, n * 4);
        bmp.Freeze();
        return _wheel = bmp;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var s = Math.Min(ActualWidth, ActualHeight) - 2;
        if (s <= 0) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        var r = new Rect(c.X - s / 2, c.Y - s / 2, s, s);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        dc.DrawImage(Wheel(), r);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), .5), c, s / 2, s / 2);
        // Grey-axis anchor: a fine cross hairline, legible on any wheel colour.
        var g = new Pen(new SolidColorBrush(Color.FromArgb(179, 0xff, 0xff, 0xff)), 1);
        dc.DrawLine(g, new Point(c.X - 5, c.Y), new Point(c.X + 5, c.Y));
        dc.DrawLine(g, new Point(c.X, c.Y - 5), new Point(c.X, c.Y + 5));

        double pixelsPerUnit = s / 2 / Reach;
        foreach (var d in _dots)
        {
            var p = c + new System.Windows.Vector(d.Ab.X * pixelsPerUnit, -d.Ab.Y * pixelsPerUnit);
            var max = s / 2 - 7;
            var vec = p - c;
            if (vec.Length > max) p = c + vec * (max / vec.Length);
            dc.DrawEllipse(new SolidColorBrush(Imaging.ToColor(d.Colour)), new Pen(Brushes.White, 1.5), p, 7, 7);
            // Rough luma: a black label on light dots, a white one on dark dots.
            var luma = d.Colour.X * .3f + d.Colour.Y * .6f + d.Colour.Z * .1f;
            var f = new FormattedText(d.Id, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(Theme.Ui, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 8,
                luma > .55f ? Brushes.Black : Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(f, new Point(p.X - f.Width / 2, p.Y - f.Height / 2));
        }
    }
}

/// <summary>Palette strip: one swatch per colour, as wide as its share of the colourful
/// areas; the tooltip lists each share as a percentage.</summary>
public sealed class PaletteStrip : FrameworkElement
{
    private PaletteColor[] _palette = [];
    public PaletteColor[] Palette
    {
        get => _palette;
        set
        {
            _palette = value;
            ToolTip = value.Length == 0 ? null : string.Join("\n", value.Select(c => $"{Math.Round(c.Weight * 100, MidpointRounding.AwayFromZero)}% of the colourful areas"));
            InvalidateVisual();
        }
    }
    public PaletteStrip() { Height = 26; System.Windows.Automation.AutomationProperties.SetName(this, "Palette"); }

    protected override void OnRender(DrawingContext dc)
    {
        if (_palette.Length == 0) return;
        var total = _palette.Sum(c => c.Weight);
        // Weighted widths with a floor of 14 and gaps of 3; when the floors make the
        // swatches overflow the strip, the wider ones give back the excess in proportion.
        var widths = _palette.Select(c => Math.Max(14, (ActualWidth - (_palette.Length - 1) * 3) * c.Weight / total)).ToArray();
        var over = widths.Sum() + (_palette.Length - 1) * 3 - ActualWidth;
        if (over > 0)
        {
            var flexible = widths.Where(w => w > 14).Sum();
            for (int i = 0; i < widths.Length; i++)
                if (widths[i] > 14) widths[i] = Math.Max(widths[i] - over * widths[i] / flexible, 0);
        }
        double x = 0;
        for (int i = 0; i < _palette.Length; i++)
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Imaging.ToColor(_palette[i].Srgb)), null,
                new Rect(x, 0, widths[i], ActualHeight), 5, 5);
            x += widths[i] + 3;
        }
    }
}
