namespace Tincture.Core;

/// <summary>Look strengths, each 0–1.5: how much of the analysed tone, colour cast,
/// colourfulness and palette pull to apply.</summary>
public readonly record struct LookSettings(float Tone = 0.8f, float ColourCast = 1f, float Saturation = 0.7f, float Palette = 0.4f)
{
    /// <summary>
    /// Without this, new LookSettings() would zero every field instead of taking these defaults.
    /// </summary>
    public LookSettings() : this(0.8f, 1f, 0.7f, 0.4f)
    {
    }
}
