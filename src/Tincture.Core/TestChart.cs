using System.Numerics;

namespace Tincture.Core;

/// <summary>The preview's default subject: a hue sweep over a neutral ramp and a row of familiar patches.</summary>
public static class TestChart
{
    /// <summary>Skin tones, sky, foliage and the primaries, as sRGB.</summary>
    private static readonly Vector3[] Patches =
    [
        new(0.76f, 0.59f, 0.51f), new(0.45f, 0.32f, 0.27f), new(0.38f, 0.48f, 0.62f), new(0.34f, 0.42f, 0.26f),
        new(1, 0, 0), new(0, 1, 0), new(0, 0, 1),
    ];

    /// <summary>The chart at the given size; the same pixels every time.</summary>
    public static PixelBuffer Make(int width, int height)
    {
        var image = new PixelBuffer(width, height);
        // The sweep takes the top 70 %, the ramp the next 15 %, and the patches the rest. Height
        // 160 splits at rows 112 and 136.
        int sweepEnd = height * 7 / 10, rampEnd = height * 17 / 20;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var u = (x + 0.5f) / width;
                if (y < sweepEnd)
                {
                    // Hue from left to right, light at the top to dark at the bottom.
                    var lightness = 0.92f - 0.62f * (y + 0.5f) / sweepEnd;
                    var hue = u * MathF.Tau;
                    var lab = new Vector3(lightness, 0.12f * MathF.Cos(hue), 0.12f * MathF.Sin(hue));
                    // The result is clamped so the chart stays in [0, 1] whatever the conversion
                    // returns.
                    image[x, y] = Num.Clamp01(ColorMath.OklabToSrgb(lab));
                }
                else if (y < rampEnd)
                {
                    image[x, y] = new Vector3(u);
                }
                else
                {
                    // The Min keeps the last column on the last patch.
                    image[x, y] = Patches[Math.Min((int)(u * Patches.Length), Patches.Length - 1)];
                }
            }
        }
        return image;
    }
}
