using System.Numerics;

namespace Tincture.Core;

/// <summary>
/// Learns a 3D LUT from a before/after pair: the table that, read trilinearly as <see cref="Lut3D.Sample"/> reads it,
/// takes the before colours closest to the after colours, kept smooth between neighbouring nodes.
/// </summary>
public static class EditLearner
{
    /// <summary>
    /// Does the costly part once: takes up to 250 000 evenly spaced pixel pairs and gathers the least-squares
    /// normal equations of a <paramref name="size"/>-point table. An after of another size but the same aspect
    /// ratio (within 1 %) is resized to the before's size first.
    /// </summary>
    public static EditSystem Prepare(PixelBuffer before, PixelBuffer after, int size)
    {
        if (after.Width != before.Width || after.Height != before.Height)
        {
            var ratio = (double)after.Width * before.Height / ((double)after.Height * before.Width);
            if (Math.Abs(ratio - 1) > 0.01)
            {
                throw new EditLearnerException($"The before and after photos must show the same picture, but one is {before.Width} × {before.Height} and the other {after.Width} × {after.Height}.");
            }
            after = after.Resized(before.Width, before.Height);
        }
        var system = new EditSystem(size, before.Samples(250000), after.Samples(250000));
        Span<int> nodes = stackalloc int[8];
        Span<float> weights = stackalloc float[8];
        for (var s = 0; s < system.From.Length; s++)
        {
            Corners(system.From[s], size, nodes, weights);
            var target = system.To[s];
            for (var a = 0; a < 8; a++)
            {
                var i = nodes[a];
                double wa = weights[a];
                system.Weight[i] += wa;
                system.Rhs[3 * i] += wa * target.X;
                system.Rhs[3 * i + 1] += wa * target.Y;
                system.Rhs[3 * i + 2] += wa * target.Z;
                for (var b = 0; b < 8; b++)
                    system.Coupling[27 * i + Offset(a, b)] += wa * weights[b];
            }
        }
        return system;
    }

    /// <summary>
    /// Minimises the fit error plus <c>λ·Σ|L_i − L_j|²</c> over 6-connected neighbours, <c>λ</c> being
    /// <paramref name="smoothness"/> × samples / nodes, by Jacobi-preconditioned conjugate gradients from the identity.
    /// </summary>
    public static EditFit Solve(EditSystem system, float smoothness)
    {
        int n = system.Size, count = n * n * n;
        var lambda = (double)smoothness * system.From.Length / count;

        // The matrix: the data coupling plus λ times the grid's Laplacian.
        var m = (double[])system.Coupling.Clone();
        for (var b = 0; b < n; b++)
            for (var g = 0; g < n; g++)
                for (var r = 0; r < n; r++)
                {
                    var row = 27 * (r + n * (g + n * b));
                    foreach (var (dr, dg, db) in Neighbours)
                    {
                        if ((uint)(r + dr) < n && (uint)(g + dg) < n && (uint)(b + db) < n)
                        {
                            m[row + 13] += lambda;
                            m[row + 13 + dr + 3 * dg + 9 * db] -= lambda;
                        }
                    }
                }

        var x = new double[3 * count];
        var identity = Lut3D.Identity(n).Values;
        for (var i = 0; i < count; i++)
            (x[3 * i], x[3 * i + 1], x[3 * i + 2]) = (identity[i].X, identity[i].Y, identity[i].Z);

        var residual = new double[3 * count];
        Multiply(m, n, x, residual);
        for (var i = 0; i < residual.Length; i++) residual[i] = system.Rhs[i] - residual[i];
        var z = new double[3 * count];
        Precondition(m, residual, z);
        var p = (double[])z.Clone();
        var q = new double[3 * count];
        var rz = Dot(residual, z);
        // Stops when the Jacobi step is a ten-millionth of the colour range per value (root mean square), a measure that
        // weighs nodes no colour reaches as much as busy ones.
        for (var iteration = 0; iteration < 2000 && Dot(z, z) > 1e-14 * z.Length; iteration++)
        {
            Multiply(m, n, p, q);
            var alpha = rz / Dot(p, q);
            for (var i = 0; i < x.Length; i++)
            {
                x[i] += alpha * p[i];
                residual[i] -= alpha * q[i];
            }
            Precondition(m, residual, z);
            var next = Dot(residual, z);
            var beta = next / rz;
            rz = next;
            for (var i = 0; i < p.Length; i++) p[i] = z[i] + beta * p[i];
        }

        var values = new Vector3[count];
        for (var i = 0; i < count; i++)
            values[i] = Num.Clamp01(new Vector3((float)x[3 * i], (float)x[3 * i + 1], (float)x[3 * i + 2]));
        var lut = new Lut3D(n, values);

        var squares = 0.0;
        var gate = new object();
        Parallel.For(0, system.From.Length, () => 0.0,
            (s, _, sum) => sum + (lut.Sample(system.From[s]) - system.To[s]).LengthSquared(),
            sum => { lock (gate) squares += sum; });
        var rms = 255 * Math.Sqrt(squares / (3.0 * system.From.Length));
        var covered = system.Weight.Count(w => w >= 1);
        return new EditFit(lut, (float)rms, covered / (float)count);
    }

    private static readonly (int, int, int)[] Neighbours = [(-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1)];

    /// <summary>The 8 nodes around a colour and their trilinear weights, as <see cref="Lut3D.Sample"/> reads them;
    /// corner bits are red 1, green 2, blue 4.</summary>
    private static void Corners(Vector3 c, int size, Span<int> nodes, Span<float> weights)
    {
        var n = size - 1;
        var fr = Num.Clamp01(c.X) * n;
        var fg = Num.Clamp01(c.Y) * n;
        var fb = Num.Clamp01(c.Z) * n;
        var ir = Math.Min((int)fr, n - 1); var ig = Math.Min((int)fg, n - 1); var ib = Math.Min((int)fb, n - 1);
        var tr = fr - ir; var tg = fg - ig; var tb = fb - ib;
        var o = ir + size * (ig + size * ib);
        for (var k = 0; k < 8; k++)
        {
            nodes[k] = o + (k & 1) + size * ((k >> 1) & 1) + size * size * (k >> 2);
            weights[k] = ((k & 1) == 0 ? 1 - tr : tr) * ((k & 2) == 0 ? 1 - tg : tg) * ((k & 4) == 0 ? 1 - tb : tb);
        }
    }

    /// <summary>Where corner <paramref name="b"/> sits among corner <paramref name="a"/>'s 27 neighbours.</summary>
    private static int Offset(int a, int b) =>
        13 + ((b & 1) - (a & 1)) + 3 * (((b >> 1) & 1) - ((a >> 1) & 1)) + 9 * ((b >> 2) - (a >> 2));

    /// <summary><paramref name="y"/> = M <paramref name="x"/>, three channels per node, M held as 27 coefficients a node.</summary>
    private static void Multiply(double[] m, int n, double[] x, double[] y) => Parallel.For(0, n, b =>
    {
        for (var g = 0; g < n; g++)
            for (var r = 0; r < n; r++)
            {
                var i = r + n * (g + n * b);
                double sr = 0, sg = 0, sb = 0;
                for (var db = b > 0 ? -1 : 0; db <= (b < n - 1 ? 1 : 0); db++)
                    for (var dg = g > 0 ? -1 : 0; dg <= (g < n - 1 ? 1 : 0); dg++)
                        for (var dr = r > 0 ? -1 : 0; dr <= (r < n - 1 ? 1 : 0); dr++)
                        {
                            var a = m[27 * i + 13 + dr + 3 * dg + 9 * db];
                            var j = 3 * (i + dr + n * (dg + n * db));
                            sr += a * x[j];
                            sg += a * x[j + 1];
                            sb += a * x[j + 2];
                        }
                (y[3 * i], y[3 * i + 1], y[3 * i + 2]) = (sr, sg, sb);
            }
    });

    /// <summary>Divides each node's residual by the matrix's diagonal.</summary>
    private static void Precondition(double[] m, double[] residual, double[] z)
    {
        for (var i = 0; i < z.Length; i++) z[i] = residual[i] / m[27 * (i / 3) + 13];
    }

    private static double Dot(double[] a, double[] b)
    {
        var sum = 0.0;
        for (var i = 0; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }
}

/// <summary>The normal equations <see cref="EditLearner.Prepare"/> gathers, kept so a smoothness change only re-solves.</summary>
public sealed class EditSystem
{
    internal EditSystem(int size, Vector3[] from, Vector3[] to)
    {
        Size = size;
        From = from;
        To = to;
        var count = size * size * size;
        Coupling = new double[27 * count];
        Rhs = new double[3 * count];
        Weight = new double[count];
    }

    internal int Size { get; }

    /// <summary>The sampled before colours and the after colours at the same pixels.</summary>
    internal Vector3[] From { get; }

    internal Vector3[] To { get; }

    /// <summary>Per node, the sums of weight products with its 27 neighbours, offset <c>13 + dr + 3·dg + 9·db</c>.</summary>
    internal double[] Coupling { get; }

    /// <summary>Per node, the weighted sum of after colours, three channels.</summary>
    internal double[] Rhs { get; }

    /// <summary>Per node, the total trilinear weight the samples give it.</summary>
    internal double[] Weight { get; }
}

/// <summary>A learned table, its fit error in 8-bit levels, and the share of its nodes the before colours reach.</summary>
public sealed record EditFit(Lut3D Lut, float RmsError, float Coverage);

/// <summary>A before/after pair cannot be learned from, and <see cref="Exception.Message"/> says why plainly.</summary>
public sealed class EditLearnerException(string message) : Exception(message);
