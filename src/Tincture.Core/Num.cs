using System.Numerics;

namespace Tincture.Core;

/// <summary>Small numeric helpers shared by the engine and the app.</summary>
public static class Num
{
    /// <summary>The value limited to <c>[lo, hi]</c>.</summary>
    public static float Clamp(float x, float lo, float hi) => x < lo ? lo : x > hi ? hi : x;

    public static float Clamp01(float x) => Clamp(x, 0f, 1f);

    /// <summary>Each channel limited to <c>[0, 1]</c>.</summary>
    public static Vector3 Clamp01(Vector3 v) => new(Clamp01(v.X), Clamp01(v.Y), Clamp01(v.Z));

    /// <summary>The nearest whole number, halves rounded away from zero.</summary>
    public static int Round(float x) => (int)MathF.Round(x, MidpointRounding.AwayFromZero);

    public static float MaxComponent(Vector3 v) => MathF.Max(v.X, MathF.Max(v.Y, v.Z));

    /// <summary>The same angle in <c>(−π, π]</c>.</summary>
    public static float WrapAngle(float angle)
    {
        // IEEERemainder gives [−π, π]; −π is moved to π. Example: 3π/2 becomes −π/2.
        var wrapped = MathF.IEEERemainder(angle, MathF.Tau);
        return wrapped <= -MathF.PI ? wrapped + MathF.Tau : wrapped;
    }

    /// <summary>0 below <paramref name="edge0"/>, 1 above <paramref name="edge1"/>, and a smooth 3t² − 2t³ between.</summary>
    public static float Smoothstep(float edge0, float edge1, float x)
    {
        // Example: edges 0.25 and 0.65 with x 0.45 give t 0.5, which returns 0.5.
        var t = Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3 - 2 * t);
    }
}
