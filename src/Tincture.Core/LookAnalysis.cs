using System.Numerics;

namespace Tincture.Core;

/// <summary>What <see cref="LookExtractor"/> reads from a reference photo: its tone, colour cast, colourfulness and palette.</summary>
public sealed class LookAnalysis
{
    /// <summary>Where black sits, 0 to 1 in Oklab L.</summary>
    public float BlackLevel { get; set; }

    /// <summary>Where white sits, 0 to 1 in Oklab L.</summary>
    public float WhiteLevel { get; set; } = 1;

    /// <summary>The contrast exponent about 18 % grey; 1 leaves it.</summary>
    public float Contrast { get; set; } = 1;

    /// <summary>Chroma relative to a typical photograph.</summary>
    public float Saturation { get; set; } = 1;

    /// <summary>The cast in Oklab a and b, one per lightness band from dark to light.</summary>
    public Vector2[] Tints { get; set; } = [];

    /// <summary>The photo's dominant colours, most common first.</summary>
    public PaletteColor[] Palette { get; set; } = [];

    /// <summary>A new analysis that changes nothing.</summary>
    public static LookAnalysis Neutral => new();

    /// <summary>The cast at an Oklab lightness, linear between the two nearest bands; zero when there are none.</summary>
    public Vector2 TintAt(float lightness)
    {
        // With no bands there is no cast at all.
        if (Tints.Length == 0) return Vector2.Zero;
        var (lower, upper, t) = Tables.BandPosition(lightness, Tints.Length);
        // With t at 0 this is the lower band's tint, and at 1 the upper band's.
        return Tints[lower] + (Tints[upper] - Tints[lower]) * t;
    }
}

/// <summary>One palette colour: its Oklab colour, its share of the colourful areas and the hue it pulls towards.</summary>
public sealed record PaletteColor(int Index, Vector3 Oklab, float Weight, float PullHue)
{
    /// <summary>The colour as sRGB, clamped to <c>[0, 1]</c>.</summary>
    public Vector3 Srgb => Num.Clamp01(ColorMath.OklabToSrgb(Oklab));
}
