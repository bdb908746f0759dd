using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// Colour matching in Oklab: an equal-width-histogram tone-curve match on L plus six
/// overlapping L-rank bands, each given a Monge-Kantorovich linear transfer — a symmetric
/// colour matrix per band, applied around the band's source and reference AB means and
/// averaged with the whole-image transfer.
/// </summary>
public static class ColorMatcher
{
	public const int BandCount = 6;

	/// <summary>Builds the tone curve, the source's L rank curve and the per-rank-band
	/// AB transfers. Each pixel is placed by the rank of its L within its own image and
	/// spreads its weight over the two nearest bands. Bands with too little
	/// representation take a neighbour's statistics.</summary>
	public static MatchAnalysis Analyse(PixelBuffer source, PixelBuffer reference)
	{
		// Oklab samples. The histogram work (ranks, per-band MKL matrices) is
		// single-threaded below; only these conversions — the cube-root-heavy part —
		// run in parallel.
		Vector3[] labS = ToLab(source.Samples(250000));
		Vector3[] labR = ToLab(reference.Samples(250000));

		// ---- tone curve: global equal-width L histogram CDF match ----------------
		const int H = 1024;
		var histS = new Histogram(H, 0f, 1f);
		var histR = new Histogram(H, 0f, 1f);
		foreach (Vector3 v in labS) histS.Add(v.X, 1f);
		foreach (Vector3 v in labR) histR.Add(v.X, 1f);
		float[] sEdges = histS.CdfEdges(), rEdges = histR.CdfEdges();

		// Levels outside the source's own [p0.2, p99.8] span are not matched through the
		// histograms' thin tails: the curve continues from the matched anchors at unit
		// slope, limited to [0, 1].
		float lo = histS.Quantile(0.002f), hi = histS.Quantile(0.998f);
		float tLo = histR.Quantile(Cdf(sEdges, lo)), tHi = histR.Quantile(Cdf(sEdges, hi));
		var toneTable = new float[H];
		for (int i = 0; i < H; i++)
		{
			float v = i / (H - 1f);
			if (v <= lo)
			{
				float low = Math.Max(0f, tLo - lo); // first target the reference reaches
				toneTable[i] = lo > 0 ? low + (tLo - low) * (v / lo) : tLo;
			}
			else if (v >= hi)
			{
				float high = Math.Min(1f, tHi + (1f - hi)); // last target *it* reaches
				toneTable[i] = hi < 1f ? tHi + (high - tHi) * ((v - hi) / (1f - hi)) : tHi;
			}
			else toneTable[i] = histR.Quantile(Cdf(sEdges, v));
		}
		// Smooth the curve, then bound its slope to [0.5, 2], keeping it exact at the
		// source's median level.
		toneTable = LimitSlope(Tables.GaussianSmooth(toneTable, 24f), (int)(histS.Quantile(0.5f) * (H - 1)),
			0.5f, 2f);
		var toneMap = new Curve1D(toneTable.Select(v => Num.Clamp(v, 0f, 1f)).ToArray());

		// The source's own L CDF: the rank axis the colour bands are laid along.
		const int rankH = 1024;
		var sourceRank = new float[rankH];
		for (int i = 0; i < rankH; i++) sourceRank[i] = Cdf(sEdges, i / (rankH - 1f));
		var rank = new Curve1D(Tables.GaussianSmooth(sourceRank, 3f));

		// ---- colour bands: AB statistics matched along shared rank axes ----------
		var sStats = SmoothMeans(BandStats(labS, x => Cdf(sEdges, x)));
		var rStats = SmoothMeans(BandStats(labR, x => Cdf(rEdges, x)));
		Vector3 global = Mkl(GlobalCovariance(labS), GlobalCovariance(labR));
		var bands = new BandTransfer[BandCount];
		for (int b = 0; b < BandCount; b++)
			bands[b] = new BandTransfer(sStats[b].Mean, rStats[b].Mean, (Mkl(sStats[b].Cov, rStats[b].Cov) + global) * 0.5f);

		return new MatchAnalysis(toneMap, rank, bands);
	}

	// The equal-width histograms are single-threaded, but this Oklab conversion
	// (cube roots per pixel) is not: run it across all cores.
	private static Vector3[] ToLab(Vector3[] rgb)
	{
		var labs = new Vector3[rgb.Length];
		Parallel.For(0, rgb.Length, i => labs[i] = ColorMath.SrgbToOklab(rgb[i]));
		return labs;
	}

	/// <summary>A bounded-slope version of <paramref name="table"/> that agrees with it
	/// exactly at <paramref name="anchor"/>.</summary>
	internal static float[] LimitSlope(float[] table, int anchor, float lo, float hi)
	{
		int n = table.Length;
		float step = 1f / (n - 1);
		int pivot = Math.Min(Math.Max(anchor, 0), n - 1);
		var limited = (float[])table.Clone();
		for (int i = pivot + 1; i < n; i++)
			limited[i] = limited[i - 1] + Num.Clamp(table[i] - table[i - 1], lo * step, hi * step);
		for (int i = pivot - 1; i >= 0; i--)
			limited[i] = limited[i + 1] - Num.Clamp(table[i + 1] - table[i], lo * step, hi * step);
		return limited;
	}

	internal static Vector3 GlobalCovariance(Vector3[] labs)
	{
		if (labs.Length == 0) return new Vector3(0.001f, 0f, 0.001f);
		Vector2 m = Vector2.Zero;
		Vector3 s = Vector3.Zero;
		foreach (Vector3 c in labs)
		{
			m += new Vector2(c.Y, c.Z);
			s += new Vector3(c.Y * c.Y, c.Y * c.Z, c.Z * c.Z);
		}
		float n = labs.Length;
		m /= n;
		// Diagonal floor: a chroma-free (neutral) image has zero AB variance, i.e. a
		// singular covariance; the small floor keeps it positive-definite.
		s /= n;
		return new Vector3(s.X - m.X * m.X + 1e-5f, s.Y - m.X * m.Y, s.Z - m.Y * m.Y + 1e-5f);
	}

	/// <summary>Smooth each band's mean along the rank axis with a 1-2-1 kernel, so a
	/// band doesn't jump relative to its neighbours.</summary>
	private static Stat[] SmoothMeans(Stat[] stats)
	{
		int n = stats.Length;
		var smoothed = new Stat[n];
		for (int b = 0; b < n; b++)
		{
			Vector2 mean = stats[Math.Max(b - 1, 0)].Mean * 0.25f + stats[b].Mean * 0.5f
				+ stats[Math.Min(b + 1, n - 1)].Mean * 0.25f;
			smoothed[b] = new Stat(mean, stats[b].Cov);
		}
		return smoothed;
	}

	internal static float Cdf(float[] edges, float x)
	{
		int n = edges.Length - 1;
		float u = Num.Clamp(x, 0f, 1f) * n;
		int i = Math.Min((int)u, n - 1);
		return edges[i] + (edges[i + 1] - edges[i]) * (u - i);
	}

	private static Stat[] BandStats(Vector3[] labs, Func<float, float> rank)
	{
		var weightSum = new float[BandCount];
		var sum = new Vector2[BandCount];
		var sumOut = new Vector3[BandCount];
		foreach (Vector3 px in labs)
		{
			(int lo, int hi, float t) = Tables.BandPosition(rank(px.X), BandCount);
			Vector2 ab = new(px.Y, px.Z);
			Vector3 outer = new(ab.X * ab.X, ab.X * ab.Y, ab.Y * ab.Y);
			// Partition of unity: total weight per pixel is exactly 1 whether the rank
			// sits on a band centre or between two.
			weightSum[lo] += 1f - t;
			sum[lo] += ab * (1f - t);
			sumOut[lo] += outer * (1f - t);
			// `t` is the distance from lo's centre in band widths; exactly on a centre
			// the upper band gets no weight and is left untouched.
			if (t > 0f)
			{
				weightSum[hi] += t;
				sum[hi] += ab * t;
				sumOut[hi] += outer * t;
			}
		}
		var stats = new Stat?[BandCount];
		for (int b = 0; b < BandCount; b++)
			if (weightSum[b] > 20f)
			{
				Vector2 mean = sum[b] / weightSum[b];
				Vector3 meanOuter = sumOut[b] / weightSum[b];
				// Same small diagonal floor as the global covariance.
				stats[b] = new Stat(mean, new Vector3(meanOuter.X - mean.X * mean.X + 1e-5f,
					meanOuter.Y - mean.X * mean.Y, meanOuter.Z - mean.Y * mean.Y + 1e-5f));
			}
		// Sparse bands inherit the nearest populated band's statistics, the lower one
		// first at equal distance.
		if (stats.All(s => s is null)) return Enumerable.Repeat(new Stat(Vector2.Zero, new Vector3(0.001f, 0f, 0.001f)), BandCount).ToArray();
		var populated = (Stat?[])stats.Clone();
		for (int b = 0; b < BandCount; b++)
			if (stats[b] is null)
				for (int r = 1; r < BandCount; r++)
				{
					if (b - r >= 0 && populated[b - r] is { } lower) { stats[b] = lower; break; }
					if (b + r < BandCount && populated[b + r] is { } upper) { stats[b] = upper; break; }
				}
		return stats.Select(s => s!.Value).ToArray();
	}

	private readonly record struct Stat(Vector2 Mean, Vector3 Cov);

	private readonly record struct Mat2(Vector2 C0, Vector2 C1) // column-major
	{
		public static Mat2 operator *(Mat2 a, Mat2 b) => new(a.Mul(b.C0), a.Mul(b.C1));
		private Vector2 Mul(Vector2 v) => C0 * v.X + C1 * v.Y;
		public Mat2 Inverse()
		{
			float det = C0.X * C1.Y - C1.X * C0.Y, id = 1f / det;
			return new Mat2(new Vector2(C1.Y * id, -C0.Y * id), new Vector2(-C1.X * id, C0.X * id));
		}
	}

	private static Mat2 Matrix(Vector3 s) => new(new Vector2(s.X, s.Y), new Vector2(s.Y, s.Z));
	private static Vector3 Symmetric(Mat2 m) => new(m.C0.X, (m.C0.Y + m.C1.X) * 0.5f, m.C1.Y);

	/// <summary>Principal square root of a symmetric positive-definite 2×2.</summary>
	internal static Vector3 SqrtSpd(Vector3 s)
	{
		float det = MathF.Sqrt(MathF.Max(s.X * s.Z - s.Y * s.Y, 0f));
		float t = MathF.Sqrt(MathF.Max(s.X + s.Z + 2f * det, 1e-12f));
		return new Vector3(s.X + det, s.Y, s.Z + det) / t;
	}

	/// <summary>Monge–Kantorovich linear transfer of a source covariance onto a
	/// reference covariance: M = Σs^-½ (Σs½ Σr Σs½)½ Σs^-½.</summary>
	internal static Vector3 Mkl(Vector3 s, Vector3 r)
	{
		Vector3 sr = SqrtSpd(s);
		Mat2 sri = Matrix(sr).Inverse();
		Vector3 mid = Symmetric(Matrix(sr) * Matrix(r) * Matrix(sr));
		return ClampEigenvalues(Symmetric(sri * Matrix(SqrtSpd(mid)) * sri), 0.5f, 2f);
	}

	internal static Vector3 ClampEigenvalues(Vector3 a, float lo, float hi)
	{
		float trace = (a.X + a.Z) * 0.5f;
		float gap = MathF.Sqrt(MathF.Max(0f, (a.X - a.Z) * (a.X - a.Z) * 0.25f + a.Y * a.Y));
		float e1 = Num.Clamp(trace + gap, lo, hi), e2 = Num.Clamp(trace - gap, lo, hi);
		Vector2 v1;
		if (MathF.Abs(a.Y) > 1e-9f)
		{
			Vector2 raw = new(trace + gap - a.Z, a.Y);
			v1 = raw / raw.Length();
		}
		else v1 = a.X >= a.Z ? new Vector2(1f, 0f) : new Vector2(0f, 1f);
		Vector2 v2 = new(-v1.Y, v1.X);
		return new Vector3(e1 * v1.X * v1.X + e2 * v2.X * v2.X,
			e1 * v1.X * v1.Y + e2 * v2.X * v2.Y, e1 * v1.Y * v1.Y + e2 * v2.Y * v2.Y);
	}
}
