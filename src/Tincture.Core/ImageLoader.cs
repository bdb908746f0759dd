namespace Tincture.Core;

/// <summary>Opens and saves images: PNG with the engine's own codec, everything else through <see cref="Decoder"/>.</summary>
public static class ImageLoader
{
    /// <summary>Reads every format but PNG; the app sets its own at start.</summary>
    public static IImageDecoder? Decoder { get; set; }

    /// <summary>Opens an image, scaled down so that its longer side is at most <paramref name="maxPixelSize"/>.</summary>
    public static LoadedImage Load(string path, int maxPixelSize)
    {
        // Anything but PNG goes to Decoder; when none is set, the load fails with a readable
        // message rather than a null reference.
        if (!Png.IsPng(path)) return (Decoder ?? throw ImageLoaderException.Unreadable(path)).Decode(path, maxPixelSize);
        var png = Png.Read(path);
        var pixels = Downscaled(png.Pixels, maxPixelSize);
        // Colour conversion runs after downscaling, so only the smaller buffer is converted. It is
        // skipped when the PNG is tagged sRGB or its profile does not parse.
        if (png is { HasIccProfile: true, IsSrgbTagged: false, IccProfile: { } icc } && IccProfile.Parse(icc) is { } profile) pixels = profile.ToSrgb(pixels);
        // Width and Height come from the file's full-size pixels, not the scaled buffer.
        return new LoadedImage(path, Path.GetFileNameWithoutExtension(path), pixels, png.Pixels.Width, png.Pixels.Height);
    }

    /// <summary>The file's pixels at full size, as stored, with no colour conversion.</summary>
    public static PixelBuffer LoadExact(string path) => Png.IsPng(path)
        ? Png.Read(path).Pixels
        : (Decoder ?? throw ImageLoaderException.Unreadable(path)).DecodeExact(path);

    public static void WritePng(PixelBuffer image, string path, bool sixteenBit) =>
        LutWriter.WriteAtomically(path, Png.Encode(image, sixteenBit));

    /// <summary>The image itself when it fits, else resized so that its longer side is <paramref name="maxPixelSize"/>.</summary>
    public static PixelBuffer Downscaled(PixelBuffer image, int maxPixelSize)
    {
        var longer = Math.Max(image.Width, image.Height);
        if (longer <= maxPixelSize) return image;
        var scale = (double)maxPixelSize / longer;
        // Math.Max(1, …) keeps a very thin image at least one pixel across. Example: 6000×4000
        // with a limit of 2000 gives a scale of 1/3, so 2000×1333.
        return image.Resized(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
    }
}

/// <summary>An image could not be opened, and <see cref="Exception.Message"/> says which plainly.</summary>
public sealed class ImageLoaderException(string message) : Exception(message)
{
    public static ImageLoaderException Unreadable(string path) =>
        new($"“{Path.GetFileName(path)}” is not an image Tincture can read.");
}
