namespace Tincture.Core;

/// <summary>An opened image: <see cref="Pixels"/> is the loaded, possibly scaled-down copy;
/// <see cref="Width"/> and <see cref="Height"/> are the file's own size.</summary>
public sealed record LoadedImage(string? Path, string Name, PixelBuffer Pixels, int Width, int Height)
{
    /// <summary>An image that has no file behind it.</summary>
    public LoadedImage(string name, PixelBuffer pixels) : this(null, name, pixels, pixels.Width, pixels.Height)
    {
    }
}
