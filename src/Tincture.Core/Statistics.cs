/*
 * Histogram accumulates weighted values into equal-width bins over a fixed range and answers
 * quantile and cumulative-distribution queries, treating each bin's weight as spread evenly across
 * it. A zero or NaN total makes both queries fall back to a uniform spread over the range. Tables
 * holds one-dimensional helpers for Gaussian smoothing and for locating a position between evenly
 * spaced bands.
 */
namespace Tincture.Core;

/// <summary>A weighted histogram over a fixed range, 0 to 1 by default.</summary>
internal sealed class Histogram
{
    private readonly float[] _bins;

    public float Total { get; private set; }

    public float Lower { get; }

    public float Upper { get; }

    public Histogram(int count, float lower = 0f, float upper = 1f)
    {
        _bins = new float[count];
        Lower = lower;
        Upper = upper;
    }

    public int Count => _bins.Length;

    /// <summary>
    /// Values are clamped into range; with 10 bins over 0 to 1, 0.37 goes to bin 3 and 1.0 goes to
    /// bin 9 rather than past the end.
    /// </summary>
    public int Bin(float x) => Math.Min((int)(Num.Clamp((x - Lower) / (Upper - Lower), 0f, 1f) * Count), Count - 1);

    public void Add(float x, float weight = 1f)
    {
        _bins[Bin(x)] += weight;
        Total += weight;
    }

    public float Quantile(float p)
    {
        if (!(Total > 0f)) return Lower + Num.Clamp(p, 0f, 1f) * (Upper - Lower);
        float target = Num.Clamp(p, 0f, 1f) * Total, cumulative = 0f;
        for (int i = 0; i < Count; i++)
        {
            if (_bins[i] <= 0f) continue;
            float next = cumulative + _bins[i];
            if (next >= target)
            {
                // With 4 bins over 0 to 1 holding 2, 0, 2, 0, p = 0.75 targets weight 3, passes
                // bin 0, skips empty bin 1 and lands halfway into bin 2, giving 0.625.
                float within = Num.Clamp((target - cumulative) / _bins[i], 0f, 1f);
                return Lower + (i + within) / Count * (Upper - Lower);
            }
            cumulative = next;
        }
        return Upper;
    }

    /// <summary>Cumulative distribution at the bin edges, Count+1 values from 0 up to 1.</summary>
    public float[] CdfEdges()
    {
        var cdf = new float[Count + 1];
        if (!(Total > 0f))
        {
            for (int i = 0; i <= Count; i++)
            {
                cdf[i] = (float)i / Count;
            }
            return cdf;
        }
        cdf[0] = 0f;
        float running = 0f;
        for (int i = 0; i < Count; i++)
        {
            running += _bins[i];
            cdf[i + 1] = running / Total;
        }
        return cdf;
    }
}

internal static class Tables
{
    /// <summary>Edges are handled by repeating the end values.</summary>
    public static float[] GaussianSmooth(float[] values, float sigma)
    {
        // Too few values or a non-positive sigma return the input array itself, not a copy.
        if (!(sigma > 0f) || values.Length <= 2) return values;
        // Sigma 1.5 gives radius 5, so 11 taps.
        int radius = (int)MathF.Ceiling(sigma * 3f);
        var kernel = new float[radius * 2 + 1];
        for (int j = -radius; j <= radius; j++)
        {
            kernel[j + radius] = MathF.Exp(-(float)(j * j) / (2 * sigma * sigma));
        }
        int count = values.Length;
        var output = new float[count];
        for (int i = 0; i < count; i++)
        {
            float sum = 0f, total = 0f;
            for (int j = 0; j < kernel.Length; j++)
            {
                int k = Math.Min(Math.Max(i + j - radius, 0), count - 1);
                sum += values[k] * kernel[j];
                total += kernel[j];
            }
            // Dividing by the weight sum keeps a constant input constant.
            output[i] = sum / total;
        }
        return output;
    }

    /// <summary>Linear interpolation between the two nearest bands.</summary>
    public static (int Lower, int Upper, float T) BandPosition(float u, int count)
    {
        // Band i is centred at (i + 0.5) / count; with 4 bands, u = 0.5 gives w = 1.5, so bands 1
        // and 2 at T = 0.5, while u at or below 0.125 pins to band 0.
        float w = Num.Clamp(u, 0f, 1f) * count - 0.5f;
        if (w <= 0f) return (0, 0, 0f);
        if (w >= count - 1) return (count - 1, count - 1, 0f);
        int lower = (int)w;
        return (lower, lower + 1, w - lower);
    }
}
