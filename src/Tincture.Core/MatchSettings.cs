namespace Tincture.Core;

/// <summary>Match strengths, each 0–1. Tone blends the tone curve into the lightness;
/// Colour blends the banded A/B colour transfer — 0 keeps the source's A/B, 1 applies
/// the transfer fully.</summary>
public readonly record struct MatchSettings(float Tone = 1f, float Colour = 1f)
{
	/// <summary>
	/// Without this, new MatchSettings() would zero both strengths; default(MatchSettings) still
	/// gives 0, 0.
	/// </summary>
	public MatchSettings() : this(1f, 1f)
	{
	}
}
