using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// The per-pixel transform from the tone curve and colour bands: the tone curve acts
/// on Oklab L, the rank-blended band transfer on A/B.
/// </summary>
public sealed class MatchTransform : IColorTransform
{
	private readonly Curve1D _tone;

	public MatchAnalysis Analysis { get; }

	public MatchSettings Settings { get; }

	public MatchTransform(MatchAnalysis analysis, MatchSettings settings)
	{
		Analysis = analysis;
		Settings = settings;
		// The tone strength, baked into a fresh 1024-entry curve so evaluating it per
		// pixel stays cheap.
		float tone = settings.Tone;
		// Tone 0 is identity and 1 the full map. Example: x 0.5, map 0.6, tone 0.5 gives 0.55.
		_tone = new Curve1D(x => x + (analysis.ToneMap.Eval(x) - x) * tone, 1024);
	}

	public Vector3 Apply(Vector3 rgb)
	{
		Vector3 lab = ColorMath.SrgbToOklab(rgb);
		float l = _tone.Eval(lab.X);
		Vector2 ab = new(lab.Y, lab.Z);

		if (Settings.Colour != 0f)
		{
			(int lo, int hi, float t) = Tables.BandPosition(Analysis.SourceRank.Eval(lab.X), Analysis.Bands.Length);
			BandTransfer a = Analysis.Bands[lo], b = Analysis.Bands[hi];
			// Blend adjacent bands' matrices and means smoothly along the rank axis
			// before applying them — a hard per-pixel switch at band edges would step
			// the transfer on gradients.
			Vector3 matrix = a.Matrix + (b.Matrix - a.Matrix) * t;
			Vector2 sourceMean = a.SourceMean + (b.SourceMean - a.SourceMean) * t;
			Vector2 referenceMean = a.ReferenceMean + (b.ReferenceMean - a.ReferenceMean) * t;
			Vector2 d = ab - sourceMean;
			// Matrix holds a symmetric 2×2 as (xx, xy, yy).
			Vector2 moved = referenceMean + new Vector2(matrix.X * d.X + matrix.Y * d.Y, matrix.Y * d.X + matrix.Z * d.Y);
			// Colour blends from unchanged at 0 to the full transfer at 1.
			ab += (moved - ab) * Settings.Colour;
		}

		return ColorMath.OklabToSrgb(new Vector3(l, ab.X, ab.Y));
	}
}
