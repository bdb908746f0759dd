using System.Numerics;

namespace Tincture.Core;

/// <summary>Measures a reference image and turns what it finds into an editable <see cref="LookAnalysis"/>.</summary>
public static class LookExtractor
{
    /// <summary>The typical chroma of an ordinary photograph in Oklab, about 0.045.</summary>
    internal const float TypicalChroma = 0.045f;

    /// <summary>
    /// Caps on the samples read from the image and on the residuals given to k-means, which keep
    /// the analysis time bounded on large images.
    /// </summary>
    private const int MaxSamples = 250000;
    private const int PaletteSampleCap = 20000;
    private const int Zones = 6;
    private const int KMeansIterations = 15;

    public static LookAnalysis Analyse(PixelBuffer image)
    {
        var samples = image.Samples(MaxSamples);
        var labs = new Vector3[samples.Length];
        Parallel.For(0, samples.Length, i => labs[i] = ColorMath.SrgbToOklab(samples[i]));
        // Under 16 samples the quantiles mean little, so the analysis changes nothing.
        if (labs.Length < 16) return LookAnalysis.Neutral;

        // Tone and contrast, from the distribution of luminance.
        var luma = new Histogram(1024, 0, 1);
        foreach (var o in labs) luma.Add(o.X, 1);

        var low = luma.Quantile(0.005f);
        var high = luma.Quantile(0.995f);
        var lowerQuartile = luma.Quantile(0.25f);
        var ipr = luma.Quantile(0.75f) - lowerQuartile;
        // Interquartile spread relative to the 0.5–99.5 % range, normalised by 0.36 and
        // square-rooted. The range is floored at 0.05 so a flat image does not divide by almost
        // nothing. Example: an IQR of 0.3 over a range of 0.8 gives 0.375 / 0.36 = 1.04, whose
        // square root is about 1.02.
        var contrast = Num.Clamp(MathF.Pow(ipr / MathF.Max(high - low, 0.05f) / 0.36f, 0.5f), 0.9f, 1.15f);

        // Tints must be set here, before the extremes and chroma passes below, because both
        // subtract TintAt.
        var analysis = new LookAnalysis
        {
            BlackLevel = 0,
            WhiteLevel = 1,
            Contrast = contrast,
            Tints = ColourCast(labs),
        };

        // Crushed darks and clipped highlights. Crushing draws a smooth transition rather than a cut,
        // so darks are only treated as crushed where they actually share a hue (blue or amber)
        // and as a black only where they share none (grey or near black).
        // Otherwise a toned image with shadow to spare would read as full of crushed blacks.
        var bandLow = luma.Quantile(0.02f);
        var bandHigh = luma.Quantile(0.98f);
        float darkCount = 0, darkTinted = 0, brightCount = 0, brightTinted = 0;
        foreach (var o in labs)
        {
            // Only the darkest and brightest 2 % are counted.
            if (o.X > bandLow && o.X < bandHigh) continue;
            // A sample counts as tinted when it lies within 0.04 of the band's cast.
            var tinted = (new Vector2(o.Y, o.Z) - analysis.TintAt(o.X)).Length() < 0.04f ? 1f : 0f;
            if (o.X <= bandLow) { darkCount++; darkTinted += tinted; }
            else { brightCount++; brightTinted += tinted; }
        }

        // Conviction is 0 until a quarter of the extremes are tinted and full at 65 %. With no
        // extreme samples it is 0.
        var blackConviction = Num.Smoothstep(0.25f, 0.65f, darkCount > 0 ? darkTinted / darkCount : 0);
        var whiteConviction = Num.Smoothstep(0.25f, 0.65f, brightCount > 0 ? brightTinted / brightCount : 0);
        // Example: a 0.5 % point of 0.22 gives black (0.22 − 0.12) × 1.1 = 0.11, and 99.5 % at
        // 0.85 gives white 1 − 0.105 = 0.895. Each is capped 0.4 from its end.
        var black = Num.Clamp((low - 0.12f) * 1.1f, 0, 0.4f);
        var white = 1 - Num.Clamp((0.95f - high) * 1.05f, 0, 0.4f);
        analysis.BlackLevel = black * blackConviction;
        // White stays at least 0.3 above black, so the range never collapses or inverts.
        analysis.WhiteLevel = MathF.Max(1 - (1 - white) * whiteConviction, analysis.BlackLevel + 0.3f);

        // Saturation relative to a typical photograph, measured off the colour each sample would have
        // once the cast is taken out.
        var chroma = new Histogram(1024, 0, 0.4f);
        foreach (var o in labs)
            if (o.X > 0.15f && o.X < 0.95f)
                chroma.Add((new Vector2(o.Y, o.Z) - analysis.TintAt(o.X)).Length(), 1);
        // When no sample falls in 0.15–0.95, this fallback makes Saturation exactly 1.
        var typical = chroma.Total > 0 ? chroma.Quantile(0.5f) : TypicalChroma;
        // The clamp means analysis never raises saturation. Example: a median of 0.0225 gives
        // 0.5^0.75 ≈ 0.59.
        analysis.Saturation = Num.Clamp(MathF.Pow(typical / TypicalChroma, 0.75f), 0, 1);

        // This runs last, because Palette reads the finished Tints.
        analysis.Palette = Palette(labs, analysis);
        return analysis;
    }

    // ---- Colour cast --------------------------------------------------------

    internal static Vector2[] ColourCast(Vector3[] labs)
    {
        // Twelve lightness bands, dark to light.
        const int n = 12;
        var tints = new Vector2[n];
        var strength = new float[n];  // how tinted the image is in this band, for the band's weight
        var support = new float[n];

        // Robust kernel regression over the whole luminance range, repeated with narrowing widths:
        // each pass starts from the tints the one before it found.
        ReadOnlySpan<float> widths = [0.08f, 0.06f, TypicalChroma, 0.035f, 0.03f, 0.03f];
        // A sample's weight falls with its own chroma: at chroma 0.035 it is e^−1.
        var areaPerSupport = 1f / (0.035f * 0.035f);
        const float areaPerStrength = 1f / (0.05f * 0.05f);
        const float areaPerChroma = 1f / (0.025f * 0.025f);

        foreach (var width in widths)
        {
            // The width narrows each pass, so samples far from the band's current tint count less
            // and less. On the first pass every tint is zero, so the residual is just chroma.
            var p = 1f / (width * width);
            var sum = new Vector2[n];
            var wsum = new float[n];
            var shareSum = new float[n];
            var strengthSum = new float[n];

            foreach (var o in labs)
            {
                var (b0, b1, w1) = Tables.BandPosition(o.X, n);
                var ab = new Vector2(o.Y, o.Z);
                var r2 = ab.LengthSquared();

                // Hue is the thing being regressed; chroma and lightness only decide how reliable the
                // hue is at this luminance, so they stay as broad as the luminance they describe.
                var accH = MathF.Exp(-r2 * areaPerSupport);
                var accS = MathF.Exp(-r2 * areaPerStrength);

                // This sample touches the two nearest bands, in proportion to how close it is to each.
                foreach (var (band, share) in new[] { (b0, 1 - w1), (b1, w1) })
                {
                    if (share <= 0) continue;
                    var residual = (ab - tints[band]).LengthSquared();
                    var wH = share * accH * MathF.Exp(-residual * p);
                    sum[band] += ab * wH;
                    wsum[band] += wH;
                    shareSum[band] += share;
                    strengthSum[band] += share * accS * MathF.Exp(-residual * areaPerChroma);
                }
            }

            for (var b = 0; b < n; b++)
            {
                // A band with almost no weight keeps the tint from the pass before.
                if (wsum[b] > 1e-6f) tints[b] = sum[b] / wsum[b];
                strength[b] = shareSum[b] > 0 ? strengthSum[b] / shareSum[b] : 0;
                support[b] = shareSum[b];
            }
        }

        // Each band's tint is capped at a chroma of 0.06.
        for (var b = 0; b < n; b++)
        {
            var length = tints[b].Length();
            // Scaled down without changing hue.
            if (length > 0.06f)
                tints[b] *= 0.06f / length;
        }

        // A band with no support takes the nearest one that has.
        var minimum = MathF.Max(30, labs.Length * 0.002f);
        var populated = new bool[n];
        for (var b = 0; b < n; b++)
        {
            populated[b] = support[b] >= minimum && strength[b] > 0.03f;
            // Scaled by strength before the fill below, so a filled band copies the
            // already-weighted tint.
            tints[b] *= Num.Smoothstep(0.03f, 0.15f, strength[b]);  // blend weight in, per band
        }
        // With no populated band the cast is zero everywhere.
        if (!populated.Contains(true)) return new Vector2[n];

        var grey = 0;
        foreach (var o in labs) if (o.Y * o.Y + o.Z * o.Z < 0.05f * 0.05f) grey++;
        // The cast is scaled by the share of near-grey samples (chroma under 0.05): none under 2
        // %, full from 8 %. It is applied after smoothing.
        var fraction = Num.Smoothstep(0.02f, 0.08f, (float)grey / labs.Length);

        for (var b = 0; b < n; b++)
        {
            if (populated[b]) continue;
            int? nearest = null;
            // The search steps outward; at equal distance the darker band wins.
            for (var radius = 1; radius < n; radius++)
            {
                if (b - radius >= 0 && populated[b - radius]) { nearest = b - radius; break; }
                if (b + radius < n && populated[b + radius]) { nearest = b + radius; break; }
            }
            if (nearest is { } j) tints[b] = tints[j];
        }

        // Smooth along luminance.
        for (var pass = 0; pass < 2; pass++)
        {
            // Reads come from the copy so each band sees the previous pass, not neighbours already
            // updated. The end bands repeat themselves.
            var copy = (Vector2[])tints.Clone();
            for (var b = 0; b < n; b++)
                tints[b] = copy[Math.Max(b - 1, 0)] * 0.25f + copy[b] * 0.5f + copy[Math.Min(b + 1, n - 1)] * 0.25f;
        }

        for (var b = 0; b < n; b++) tints[b] *= fraction;
        return tints;
    }

    // ---- Palette ------------------------------------------------------------

    internal static PaletteColor[] Palette(Vector3[] labs, LookAnalysis analysis)
    {
        var residuals = new List<Vector3>(labs.Length / 2);
        foreach (var o in labs)
        {
            var r = new Vector2(o.Y, o.Z) - analysis.TintAt(o.X);
            // Only colours more than 0.03 off the cast are kept, stored as (a, b, L) relative to
            // the cast.
            if (r.Length() > 0.03f) residuals.Add(new Vector3(r.X, r.Y, o.X));
        }
        // Under 100 residuals there is no palette.
        if (residuals.Count < 100) return [];

        if (residuals.Count > PaletteSampleCap)
        {
            var step = residuals.Count / (double)PaletteSampleCap;
            var thinned = new List<Vector3>(PaletteSampleCap);
            // An even stride gives the same subset on every run.
            for (var i = 0; i < PaletteSampleCap; i++) thinned.Add(residuals[(int)(i * step)]);
            residuals = thinned;
        }

        // The centres are seeded on a ring at the median chroma of the residuals.
        var residualChroma = new Histogram(256, 0, 0.4f);
        foreach (var o in residuals) residualChroma.Add(new Vector2(o.X, o.Y).Length(), 1);
        var medianChroma = residualChroma.Quantile(0.5f);

        var centres = new Vector2[Zones];
        for (var z = 0; z < Zones; z++)
        {
            // Six centres spaced evenly around the circle, starting 0.3 rad in.
            var angle = z / (float)Zones * MathF.Tau + 0.3f;
            centres[z] = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * medianChroma;
        }

        // k-means over the residual chroma plane, keeping each cluster's mean lightness alongside.
        Span<int> counts = stackalloc int[Zones];
        Span<float> lightness = stackalloc float[Zones];
        for (var iteration = 0; iteration < KMeansIterations; iteration++)
        {
            Span<Vector2> sums = stackalloc Vector2[Zones];
            Span<float> lSums = stackalloc float[Zones];
            // A fresh array each iteration, so after the loop counts holds the final assignment.
            counts = new int[Zones];
            foreach (var o in residuals)
            {
                var position = new Vector2(o.X, o.Y);
                var best = 0;
                var bestDistance = float.MaxValue;
                for (var z = 0; z < Zones; z++)
                {
                    var d = (position - centres[z]).LengthSquared();
                    if (d < bestDistance) { bestDistance = d; best = z; }
                }
                sums[best] += position;
                lSums[best] += o.Z;
                counts[best]++;
            }
            for (var z = 0; z < Zones; z++)
            {
                // An empty cluster keeps its old centre and lightness.
                if (counts[z] <= 0) continue;
                centres[z] = sums[z] / counts[z];
                lightness[z] = lSums[z] / counts[z];
            }
        }

        // Two clusters a hair apart is one colour measured twice, not two hues to output.
        var hues = new List<(Vector2 centre, float lightness, int count)>();
        for (var z = 0; z < Zones; z++)
        {
            if (counts[z] <= 0) continue;
            // Merged centres and lightnesses are averaged by count.
            var k = hues.FindIndex(c => (c.centre - centres[z]).Length() < 0.025f);
            if (k < 0) { hues.Add((centres[z], lightness[z], counts[z])); continue; }

            var h = hues[k];
            var combined = h.count + counts[z];
            hues[k] = ((h.centre * h.count + centres[z] * counts[z]) / combined,
                       (h.lightness * h.count + lightness[z] * counts[z]) / combined,
                       combined);
        }

        // Clusters under 4 % of the residuals are dropped. Index is the rank after sorting by
        // count.
        float all = residuals.Count;
        return
        [
            .. hues
            .Where(c => c.count / all >= 0.04f)
            .OrderByDescending(c => c.count)
            .Select((c, i) =>
            {
                // The centre is relative to the cast, so the cast at the cluster's lightness is
                // added back for the absolute colour. PullHue stays the relative hue.
                var absolute = c.centre + analysis.TintAt(c.lightness);
                return new PaletteColor(i,
                    new Vector3(c.lightness, absolute.X, absolute.Y),
                    c.count / all,
                    MathF.Atan2(c.centre.Y, c.centre.X));
            })
        ];
    }
}
