using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// The whole grade as the preview and the export make it: the mode's transform blended in by
/// intensity, then the fine tune in Oklab.
/// </summary>
public sealed class GradePipeline(IColorTransform? transform, float intensity, FineTune fineTune)
{
    public Lut3D MakeLut(int size) => Lut3D.Build(size, Apply);

    private Vector3 Apply(Vector3 rgb)
    {
        var graded = transform is null ? rgb : rgb + (transform.Apply(rgb) - rgb) * intensity;
        if (fineTune.IsNeutral) return graded;
        var lab = ColorMath.SrgbToOklab(graded);
        var a = lab.Y * (1 + fineTune.Saturation) + 0.03f * fineTune.Tint;
        var b = lab.Z * (1 + fineTune.Saturation) + 0.03f * fineTune.Temperature;
        var lightness = ToneShapes.Contrast(lab.X, 1 + 0.5f * fineTune.Contrast, ToneShapes.MidGrey);
        return ColorMath.OklabToSrgb(new Vector3(lightness, a, b));
    }
}
