namespace Tincture.Core;

/// <summary>Tone curves shared by the look and the fine tune.</summary>
public static class ToneShapes
{
    /// <summary>Oklab L of 18 % grey, the contrast pivot.</summary>
    public const float MidGrey = 0.5646f;

    /// <summary>
    /// A power curve about <paramref name="pivot"/>: exponents above 1 add contrast, below 1 take it away.
    /// 0, the pivot and 1 stay where they are.
    /// </summary>
    public static float Contrast(float x, float exponent, float pivot) => x <= pivot
        ? pivot * MathF.Pow(MathF.Max(x, 0) / pivot, exponent)
        : 1 - (1 - pivot) * MathF.Pow(MathF.Max(1 - x, 0) / (1 - pivot), exponent);
}
