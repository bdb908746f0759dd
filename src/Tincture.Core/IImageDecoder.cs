namespace Tincture.Core;
public interface IImageDecoder
{
    LoadedImage Decode(string path, int maxPixelSize);
    /// <summary>Loads a file at full size, with no display scaling.</summary>
    PixelBuffer DecodeExact(string path);
}
