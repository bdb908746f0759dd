namespace Tincture.Core;

/// <summary>
/// Messages always carry a "PNG: " prefix before the reason.
/// </summary>
public sealed class PngException : Exception
{
    public PngException(string why) : base("PNG: " + why)
    {
    }
}

/// <summary>A decoded PNG image with its bit depth, alpha and colour tagging.</summary>
public sealed record PngImage(PixelBuffer Pixels, int BitDepth, bool HasAlpha, bool HasIccProfile, bool IsSrgbTagged, byte[]? IccProfile = null);
