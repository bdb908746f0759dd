using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// The transform a <see cref="LookAnalysis"/> describes, with its settings applied.
/// The tone curve is tabulated once when this is built, so applying it is a table lookup per pixel.
/// </summary>
public sealed class LookTransform : IColorTransform
{
    public LookAnalysis Analysis { get; }
    public LookSettings Settings { get; }

    public LookTransform(LookAnalysis analysis, LookSettings settings)
    {
        Analysis = analysis;
        Settings = settings;

        var tone = settings.Tone;
        // Tone at 0 leaves levels and contrast neutral. Example: BlackLevel 0.1 at tone 0.8 gives
        // 0.08.
        var black = analysis.BlackLevel * tone;
        var white = 1 - (1 - analysis.WhiteLevel) * tone;
        var exponent = 1 + (analysis.Contrast - 1) * tone;
        _tone = new(x => black + (white - black) * ToneShapes.Contrast(x, exponent, ToneShapes.MidGrey));

        // Example: an analysed 0.6 at strength 0.7 gives 1 − 0.28 = 0.72. Strengths up to 1.5
        // could go negative, hence the floor at 0.
        _saturation = MathF.Max(0, 1 + (analysis.Saturation - 1) * settings.Saturation);

        var maxWeight = analysis.Palette.Length > 0 ? analysis.Palette.Max(p => p.Weight) : 1;
        // X is the hue; Y is the weight scaled so the commonest colour is 1.
        _targets = [.. analysis.Palette.Select(p => new Vector2(p.PullHue, p.Weight / maxWeight))];
    }

    private readonly Curve1D _tone;
    private readonly float _saturation;
    private readonly Vector2[] _targets;

    public Vector3 Apply(Vector3 rgb)
    {
        var oklab = ColorMath.SrgbToOklab(rgb);

        var lightness = _tone.Eval(oklab.X);

        var chroma = new Vector2(oklab.Y, oklab.Z) * _saturation;
        // The pull works on the saturated colour before the cast is added on top.
        if (Settings.Palette > 0f && _targets.Length > 0)
            chroma = Pull(chroma);
        if (Settings.ColourCast != 0f)
            chroma += Analysis.TintAt(lightness) * Settings.ColourCast;

        return ColorMath.OklabToSrgb(new Vector3(lightness, chroma.X, chroma.Y));
    }

    /// <summary>
    /// Each colour nearby is pulled towards the palette in proportion to how close and how common
    /// the palette colour is, so nothing moves towards something in no way like itself.
    /// </summary>
    private Vector2 Pull(Vector2 ab)
    {
        var length = ab.Length();
        // Written this way so NaN also returns unchanged; hue is undefined near zero.
        if (!(length > 1e-5f)) return ab;

        var hue = MathF.Atan2(ab.Y, ab.X);
        float sum = 0, weight = 0;
        foreach (var target in _targets)
        {
            var d = Num.WrapAngle(target.X - hue);
            // Gaussian falloff in hue: a target 0.6 rad away weighs e^−1 of its weight.
            var w = target.Y * MathF.Exp(-d * d / 0.36f);
            sum += w * d;
            weight += w;
        }

        // The 0.15 keeps the shift small when no target is near. Only hue moves; the length is
        // kept.
        var angle = hue + Settings.Palette * 0.75f * sum / (weight + 0.15f);
        return new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;
    }
}
