using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// A colour transform: maps a colour to a colour.
/// <para>
/// Colours are sRGB-encoded (display-referred) RGB in <c>[0, 1]</c>.
/// </para>
/// </summary>
public interface IColorTransform
{
    /// <summary>Transforms one colour.</summary>
    /// <param name="rgb">Colour in <c>[0, 1]</c>, channels R/G/B in order.</param>
    /// <returns>The transformed colour.</returns>
    Vector3 Apply(Vector3 rgb);
}

/// <summary>Leaves colours unchanged.</summary>
public sealed class IdentityTransform : IColorTransform
{
    /// <summary>The shared instance.</summary>
    public static readonly IdentityTransform Shared = new();

    public Vector3 Apply(Vector3 rgb) => rgb;
}

/// <summary>
/// A 3D lookup table: <c>Size³</c> colours, indexed <c>[r + Size*(g + Size*b)]</c>.
/// <para>
/// <see cref="Apply"/> interpolates trilinearly.
/// </para>
/// </summary>
public sealed class Lut3D : IColorTransform
{
    /// <summary>Number of nodes along each axis.</summary>
    public int Size { get; }

    /// <summary>The <c>Size³</c> nodes, row-major with R fastest and B slowest; values in <c>[0, 1]</c>.</summary>
    public Vector3[] Values { get; }

    public Lut3D(int size, Vector3[] values)
    {
        // At least two nodes per axis are needed so Sample always has a cell to interpolate in.
        if (size < 2 || values.Length != size * size * size)
            throw new ArgumentException("Lut3D needs size³ values");
        Size = size;
        Values = values;
    }

    /// <summary>The identity table of the given size.</summary>
    public static Lut3D Identity(int size) => Build(size, c => c);

    /// <summary>
    /// Builds a table by sampling <paramref name="transform"/> on a uniform grid, in parallel.
    /// Outputs are clamped to <c>[0, 1]</c>.
    /// </summary>
    public static Lut3D Build(int size, Func<Vector3, Vector3> transform)
    {
        var values = new Vector3[size * size * size];
        // Nodes sit at i / (Size - 1); size 17 steps by 1/16.
        float scale = size - 1;
        // Each b slice runs on its own thread, so transform must tolerate concurrent calls.
        Parallel.For(0, size, b =>
        {
            for (var g = 0; g < size; g++)
                for (var r = 0; r < size; r++)
                    values[r + size * (g + size * b)] = Num.Clamp01(transform(
                        new Vector3(r / scale, g / scale, b / scale)));
        });
        return new(size, values);
    }

    /// <summary>The node at <c>[r, g, b]</c>.</summary>
    public int Index(int r, int g, int b) => r + Size * (g + Size * b);

    public Vector3 this[int r, int g, int b] => Values[Index(r, g, b)];

    /// <summary>
    /// Reads the table at an arbitrary point, trilinearly interpolated.
    /// </summary>
    public Vector3 Sample(Vector3 c)
    {
        var n = Size - 1;
        var fr = Num.Clamp01(c.X) * n;
        var fg = Num.Clamp01(c.Y) * n;
        var fb = Num.Clamp01(c.Z) * n;
        // The cell index stops at n - 1, so a channel of exactly 1 uses the last cell with t = 1.
        // With size 17, 1.0 gives fr 16, ir 15, tr 1.
        var ir = Math.Min((int)fr, n - 1); var ig = Math.Min((int)fg, n - 1); var ib = Math.Min((int)fb, n - 1);
        var tr = fr - ir; var tg = fg - ig; var tb = fb - ib;

        // The next g node is Size entries away, and the next b node Size² away.
        var sr = Size; var sg = Size * Size;
        var o = ir + sr * ig + sg * ib;
        var v = Values;

        var c00 = v[o] + (v[o + 1] - v[o]) * tr;
        var c10 = v[o + sr] + (v[o + sr + 1] - v[o + sr]) * tr;
        var c01 = v[o + sg] + (v[o + sg + 1] - v[o + sg]) * tr;
        var c11 = v[o + sr + sg] + (v[o + sr + sg + 1] - v[o + sr + sg]) * tr;
        var c0 = c00 + (c10 - c00) * tg;
        var c1 = c01 + (c11 - c01) * tg;
        return c0 + (c1 - c0) * tb;
    }

    public Vector3 Apply(Vector3 rgb) => Sample(rgb);

    /// <summary>This table read at the same colours but written at a different size.</summary>
    /// <returns>The receiver when the sizes already agree.</returns>
    public Lut3D Resampled(int newSize) =>
        newSize == Size ? this : Build(newSize, Sample);

    /// <summary>
    /// Greatest distance of any channel of any node from the identity at that node.
    /// </summary>
    public float MaxDeviationFromIdentity
    {
        get
        {
            // Each node is compared with its own grid colour (r, g, b) / (Size - 1).
            float n = Size - 1;
            var worst = 0f;
            for (var b = 0; b < Size; b++)
                for (var g = 0; g < Size; g++)
                    for (var r = 0; r < Size; r++)
                        worst = MathF.Max(worst, Num.MaxComponent(
                            Vector3.Abs(Values[Index(r, g, b)] - new Vector3(r / n, g / n, b / n))));
            return worst;
        }
    }
}

/// <summary>
/// A tone correction as a one-dimensional table: maps <c>[0, 1]</c> to <c>[0, 1]</c>.
/// </summary>
public sealed class Curve1D
{
    /// <summary>The no-op curve: out equals in.</summary>
    public static readonly Curve1D Identity = new([0, 1]);

    /// <summary>The tabulated curve, evenly spaced over <c>[0, 1]</c>; at least two entries.</summary>
    public float[] Table { get; }

    public Curve1D(float[] table)
    {
        if (table.Length < 2) throw new ArgumentException("Curve1D needs at least two values");
        Table = table;
    }

    /// <summary>Tabulates <paramref name="f"/> at <paramref name="count"/> evenly spaced points of <c>[0, 1]</c>.</summary>
    public Curve1D(Func<float, float> f, int count = 1024)
    {
        Table = new float[count];
        for (var i = 0; i < count; i++) Table[i] = f(i / (float)(count - 1));
    }

    /// <summary>Linearly interpolated lookup, clamped to the ends of the range.</summary>
    public float Eval(float x)
    {
        var n = Table.Length - 1;
        var pos = Num.Clamp01(x) * n;
        var i = (int)pos;
        // x = 1 uses the last interval with t = 1, giving the last entry. With 5 entries, x = 0.3
        // gives pos 1.2, between entries 1 and 2.
        if (i >= n) i = n - 1;
        var t = pos - i;
        return Table[i] + (Table[i + 1] - Table[i]) * t;
    }
}
