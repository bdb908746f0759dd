using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// Conversions between sRGB-encoded RGB and Oklab, through linear sRGB with the standard
/// sRGB transfer curve and Björn Ottosson's Oklab matrices. Nothing is clamped, so colours
/// outside the gamut come back as they went in.
/// </summary>
public static class ColorMath
{
    public static Vector3 SrgbToOklab(Vector3 rgb)
    {
        float r = Decode(rgb.X), g = Decode(rgb.Y), b = Decode(rgb.Z);
        var l = MathF.Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
        var m = MathF.Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
        var s = MathF.Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
        return new Vector3(
            0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s,
            1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s,
            0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s);
    }

    public static Vector3 OklabToSrgb(Vector3 lab)
    {
        var l = lab.X + 0.3963377774f * lab.Y + 0.2158037573f * lab.Z;
        var m = lab.X - 0.1055613458f * lab.Y - 0.0638541728f * lab.Z;
        var s = lab.X - 0.0894841775f * lab.Y - 1.2914855480f * lab.Z;
        l = l * l * l;
        m = m * m * m;
        s = s * s * s;
        return new Vector3(
            Encode(4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s),
            Encode(-1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s),
            Encode(-0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s));
    }

    /// <summary>The sRGB curve, encoded to linear; odd about zero so that negative values survive.</summary>
    internal static float Decode(float c)
    {
        var a = MathF.Abs(c);
        var linear = a <= 0.04045f ? a / 12.92f : MathF.Pow((a + 0.055f) / 1.055f, 2.4f);
        return MathF.CopySign(linear, c);
    }

    /// <summary>The sRGB curve, linear to encoded; odd about zero.</summary>
    internal static float Encode(float c)
    {
        var a = MathF.Abs(c);
        var encoded = a <= 0.0031308f ? a * 12.92f : 1.055f * MathF.Pow(a, 1 / 2.4f) - 0.055f;
        return MathF.CopySign(encoded, c);
    }
}
