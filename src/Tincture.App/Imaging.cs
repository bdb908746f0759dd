using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tincture.Core;

namespace Tincture.App;

/// <summary>
/// The one place the engine's float pixels meet WPF's image pipeline. Buffers become
/// frozen, opaque BGRA32 <see cref="BitmapSource"/>s. The converted bitmap is cached for
/// each buffer instance.
/// </summary>
public static class Imaging
{
    // buffer → frozen bitmap, kept only while the buffer itself is alive
    private static readonly ConditionalWeakTable<PixelBuffer, BitmapSource> Bitmaps = new();

    /// <summary>
    /// Converted once per buffer instance; later calls return the same bitmap, so pixel changes
    /// made to a buffer after its first call are not seen.
    /// </summary>
    public static BitmapSource Bitmap(PixelBuffer pixels)
        => Bitmaps.GetValue(pixels, ToBitmap);

    /// <summary>
    /// Float RGB → an opaque, frozen Bgra32 bitmap. Each channel is clamped to [0, 1]
    /// and rounded to 8 bits.
    /// </summary>
    public static BitmapSource ToBitmap(PixelBuffer buffer)
    {
        int w = buffer.Width, h = buffer.Height, stride = w * 4;
        var px = buffer.Pixels;
        var bytes = new byte[h * stride];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                var v = Num.Clamp01(px[y * w + x]) * 255f;
                int i = y * stride + x * 4;
                // Bgra32 stores blue first, so Z goes to the lowest byte and X to the third.
                bytes[i]     = (byte)Num.Round(v.Z);
                bytes[i + 1] = (byte)Num.Round(v.Y);
                bytes[i + 2] = (byte)Num.Round(v.X);
                bytes[i + 3] = 255;
            }
        });
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bytes, stride);
        // Once frozen, the bitmap cannot change and may be used from any thread, which the static
        // cache relies on.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// A buffer run through a table, as a frozen BGRA32 bitmap.
    /// </summary>
    public static BitmapSource Render(PixelBuffer input, Lut3D lut)
        => ToBitmap(input.Applying(lut));

    /// <summary>
    /// Float RGB → an opaque WPF colour, clamped and rounded to 8 bits.
    /// </summary>
    public static Color ToColor(Vector3 rgb)
    {
        var v = Num.Clamp01(rgb) * 255f;
        return Color.FromRgb((byte)Num.Round(v.X), (byte)Num.Round(v.Y), (byte)Num.Round(v.Z));
    }

    /// <summary>
    /// Aspect-fits <paramref name="image"/> inside <paramref name="box"/>. The result is the
    /// largest size with the image's aspect ratio that fits. It is zero when either size is empty.
    /// </summary>
    public static Size Fitted(Size image, Size box)
    {
        if (image.Width <= 0 || image.Height <= 0 || box.Width <= 0 || box.Height <= 0)
            return new Size(0, 0);
        // The smaller ratio wins: a 400×200 image in a 300×300 box gives s = min(0.75, 1.5) =
        // 0.75, so 300×150.
        double s = Math.Min(box.Width / image.Width, box.Height / image.Height);
        return new Size(image.Width * s, image.Height * s);
    }
}
