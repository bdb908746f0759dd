using System.IO;
using System.Numerics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tincture.Core;

namespace Tincture.App;

/// <summary>
/// The app's image decoder, built on Windows Imaging Component. It reads PNG, JPEG, TIFF,
/// BMP, ICO and GIF. Pixels are read at the depth the file holds and converted to float
/// RGB in [0, 1]. An embedded ICC profile is applied to the preview, and the EXIF
/// orientation is honoured.
/// </summary>
public sealed class WicDecoder : IImageDecoder
{
    public LoadedImage Decode(string path, int maxPixelSize)
    {
        var profile = Profile(path);
        // With a readable profile, WIC's own profile handling is switched off so the colours are
        // not converted twice.
        var frame = Open(path, ignoreProfile: profile is not null);

        // Pixels at full resolution first, then the downscaled preview, which is
        // converted from the file's own colour space when it carries a profile
        var (full, width, height) = ToPixels(frame);
        var preview = ImageLoader.Downscaled(full, maxPixelSize);
        // Converting after the downscale touches only the preview's pixels. The full-resolution
        // buffer stays in the file's own space.
        if (profile is not null) preview = profile.ToSrgb(preview);   // its colours are in its own space
        var orientation = Orientation(frame);                         // cameras store sideways pixels + an EXIF tag
        bool swapped = orientation >= 5;                              // 5..8 transpose width and height

        // Width and height are reported as displayed, after orientation, to match the oriented
        // preview.
        return new LoadedImage(path, Path.GetFileNameWithoutExtension(path),
            preview.Oriented(orientation), swapped ? height : width, swapped ? width : height);
    }

    /// <summary>
    /// The file's ICC profile, when it carries one and the engine can read it.
    /// <c>null</c> means no transform at all. Only the first frame's colour contexts
    /// are consulted.
    /// </summary>
    private static IccProfile? Profile(string path)
    {
        // Any read failure here only drops colour management, and the image still decodes through
        // Open.
        try
        {
            using var stream = File.OpenRead(path);
            var contexts = BitmapDecoder
                .Create(stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.None)
                .Frames[0].ColorContexts;
            if (contexts is null || contexts.Count == 0) return null;
            using var profile = contexts[0].OpenProfileStream();
            using var bytes = new MemoryStream();
            profile.CopyTo(bytes);
            return IccProfile.Parse(bytes.ToArray());   // null for every profile class not supported
        }
        catch (NotSupportedException) { return null; }
        catch (FileFormatException) { return null; }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }

    /// <summary>
    /// The file's pixels at full resolution, without colour management.
    /// </summary>
    public PixelBuffer DecodeExact(string path) => ToPixels(Open(path, ignoreProfile: true)).Pixels;

    /// <summary>
    /// Every listed decode or file failure surfaces as ImageLoaderException.Unreadable for the
    /// path.
    /// </summary>
    private static BitmapFrame Open(string path, bool ignoreProfile = false)
    {
        try
        {
            // the frame is decoded on load, so it is self-contained once the stream is closed
            using var stream = File.OpenRead(path);
            // PreservePixelFormat keeps the file's own pixel format, which ToPixels needs in order
            // to recognise the 16-bit depths.
            var options = BitmapCreateOptions.PreservePixelFormat
                        | (ignoreProfile ? BitmapCreateOptions.IgnoreColorProfile : BitmapCreateOptions.None);
            return BitmapDecoder.Create(stream, options, BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (NotSupportedException) { throw ImageLoaderException.Unreadable(path); }
        catch (FileFormatException) { throw ImageLoaderException.Unreadable(path); }
        catch (IOException) { throw ImageLoaderException.Unreadable(path); }
        catch (ArgumentException) { throw ImageLoaderException.Unreadable(path); }
        catch (InvalidOperationException) { throw ImageLoaderException.Unreadable(path); }
        catch (OverflowException) { throw ImageLoaderException.Unreadable(path); }
        catch (UnauthorizedAccessException) { throw ImageLoaderException.Unreadable(path); }
        catch (System.Runtime.InteropServices.COMException) { throw ImageLoaderException.Unreadable(path); }
    }

    /// <summary>
    /// Decoded frame → float RGB, top row first. Sixteen-bit depths are read at full
    /// precision and scaled by 65535, so 1.0 stays reachable. Every other format goes
    /// through 8-bit Bgra32.
    /// </summary>
    private static (PixelBuffer Pixels, int Width, int Height) ToPixels(BitmapSource source)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        var f = source.Format;
        bool deep16 = f == PixelFormats.Rgb48 || f == PixelFormats.Rgba64 || f == PixelFormats.Prgba64 || f == PixelFormats.Gray16;
        var pixels = new Vector3[w * h];
        if (deep16)
        {
            // channels: Rgb48 → 3, Gray16 → 1 (its single channel is used for all three),
            // the 64bpp depths → 4.
            int channels = f == PixelFormats.Rgb48 ? 3 : f == PixelFormats.Gray16 ? 1 : 4;
            // Stride is in bytes, two per channel. A 100-pixel-wide Rgb48 row is 100 × 3 × 2 = 600
            // bytes, while data holds w × channels ushorts per row.
            int stride = w * channels * 2;
            var data = new ushort[h * w * channels];
            source.CopyPixels(data, stride, 0);
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * channels;
                    Vector3 rgb; float a = 1f;
                    if (channels == 1) rgb = new Vector3(data[i] / 65535f);
                    else
                    {
                        rgb = new Vector3(data[i], data[i + 1], data[i + 2]) / 65535f;
                        // For Rgba64 the alpha only blanks fully transparent pixels, and the
                        // colour is not divided by it.
                        if (channels == 4) a = data[i + 3] / 65535f;
                    }
                    // Prgba64 stores premultiplied colour: divide the alpha out
                    if (f == PixelFormats.Prgba64 && a > 0f && a < 1f) rgb /= a;
                    // Alpha 0 gives black, as in the 8-bit path. Other pixels are only clamped,
                    // which also pulls a divided premultiplied value above 1 back to 1.
                    pixels[y * w + x] = a > 0f ? Num.Clamp01(rgb) : Vector3.Zero;
                }
            });
        }
        else
        {
            // every other format goes through 8-bit Bgra32
            var bgra = f == PixelFormats.Bgra32 ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = w * 4;
            var data = new byte[h * stride];
            bgra.CopyPixels(data, stride, 0);
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    // Bytes run B, G, R, A, so red is at i + 2 and blue at i.
                    int i = y * stride + x * 4;   // fully transparent pixels become black
                    pixels[y * w + x] = data[i + 3] > 0
                        ? new Vector3(data[i + 2], data[i + 1], data[i]) / 255f
                        : Vector3.Zero;
                }
            });
        }
        return (new PixelBuffer(w, h, pixels), w, h);
    }

    /// <summary>
    /// EXIF Orientation 1..8, or 1 when the file says nothing. The tag's location varies:
    /// JPEG keeps it under the app1 marker with an <c>ifd</c> path, TIFF as a flat IFD entry,
    /// and some files only expose it as a system property. The reader asks each known
    /// spelling and takes the first that answers. 274 is the tag number.
    /// </summary>
    private static int Orientation(BitmapFrame frame)
    {
        try
        {
            // Frames without BitmapMetadata are treated as upright.
            if (frame.Metadata is not BitmapMetadata meta) return 1;
            foreach (string query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}", "System.Photo.Orientation" })
            {
                try
                {
                    // Only a ushort from 1 to 8 counts. Any other type or value falls through to
                    // the next spelling, then to 1.
                    if (meta.GetQuery(query) is ushort value && value is >= 1 and <= 8) return value;
                }
                catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException)
                {
                    // this spelling is unknown to the file's reader; try the next known path
                }
            }
        }
        catch (NotSupportedException) { }
        return 1;
    }
}
