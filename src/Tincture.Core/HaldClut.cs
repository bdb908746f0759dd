namespace Tincture.Core;

/// <summary>
/// HALD images: a level-L image is L³ × L³ pixels holding an L²-point cube, pixel i (row by row)
/// being node i in <see cref="Lut3D"/>'s own order, red fastest.
/// </summary>
public static class HaldClut
{
    /// <summary>The image that leaves every colour as it is.</summary>
    public static PixelBuffer Identity(int level) => Image(Lut3D.Identity(level * level), level);

    /// <summary>The table as a HALD image, resampled to L² points.</summary>
    public static PixelBuffer Image(Lut3D lut, int level)
    {
        var side = level * level * level;
        return new PixelBuffer(side, side, (System.Numerics.Vector3[])lut.Resampled(level * level).Values.Clone());
    }

    /// <summary>Reads the table back from a HALD image.</summary>
    public static Lut3D LutFrom(PixelBuffer image)
    {
        var level = (int)Math.Round(Math.Cbrt(image.Width));
        if (image.Width != image.Height || level < 2 || level * level * level != image.Width)
        {
            throw new HaldException($"A HALD image is square with a side of a cube number of pixels (512 for level 8); this one is {image.Width} × {image.Height}.");
        }
        return new Lut3D(level * level, (System.Numerics.Vector3[])image.Pixels.Clone());
    }
}

/// <summary>An image is not a HALD image, and <see cref="Exception.Message"/> says why plainly.</summary>
public sealed class HaldException(string message) : Exception(message);
