using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Tincture.Core;

/// <summary>
/// An RGB ICC profile of the matrix/TRC kind: a tone curve per channel, then three colorants that
/// take the linear values to XYZ (D50), from which the Bradford-adapted matrix leads on to sRGB.
/// </summary>
public sealed class IccProfile
{
    /// <summary>Rows of the Bradford-adapted D50 XYZ → linear sRGB matrix.</summary>
    private static readonly Vector3[] XyzToSrgb =
    [
        new(3.1338561f, -1.6168667f, -0.4906146f),
        new(-0.9787684f, 1.9161415f, 0.0334540f),
        new(0.0719453f, -0.2289914f, 1.4052427f),
    ];

    private readonly Func<float, float>[] _curves;

    /// <summary>Each channel's colorant in linear sRGB, so that a pixel is their sum weighted by its linear values.</summary>
    private readonly Vector3[] _columns;

    private IccProfile(Func<float, float>[] curves, Vector3[] columns)
    {
        _curves = curves;
        _columns = columns;
    }

    /// <summary>The profile in <paramref name="data"/>, or null when it is malformed, truncated or of a kind not supported.</summary>
    public static IccProfile? Parse(byte[] data)
    {
        try
        {
            if (Signature(data.AsSpan(16)) != "RGB " || Signature(data.AsSpan(20)) != "XYZ ") return null;
            var curves = new Func<float, float>[3];
            var columns = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                var xyz = Tag(data, $"{"rgb"[i]}XYZ");
                if (Signature(xyz) != "XYZ ") return null;
                var colorant = new Vector3(Fixed(xyz[8..]), Fixed(xyz[12..]), Fixed(xyz[16..]));
                columns[i] = new(Vector3.Dot(XyzToSrgb[0], colorant), Vector3.Dot(XyzToSrgb[1], colorant), Vector3.Dot(XyzToSrgb[2], colorant));
                curves[i] = Curve(Tag(data, $"{"rgb"[i]}TRC"));
            }
            return new IccProfile(curves, columns);
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>A new buffer with the image's colours taken from this profile's space to sRGB, clamped to [0, 1].</summary>
    public PixelBuffer ToSrgb(PixelBuffer image)
    {
        var src = image.Pixels;
        var output = new Vector3[src.Length];
        Parallel.For(0, image.Height, y =>
        {
            for (int i = y * image.Width; i < (y + 1) * image.Width; i++)
            {
                var c = Num.Clamp01(src[i]);
                var linear = _columns[0] * _curves[0](c.X) + _columns[1] * _curves[1](c.Y) + _columns[2] * _curves[2](c.Z);
                output[i] = Num.Clamp01(new Vector3(ColorMath.Encode(linear.X), ColorMath.Encode(linear.Y), ColorMath.Encode(linear.Z)));
            }
        });
        return new(image.Width, image.Height, output);
    }

    /// <summary>The body of the tag with this signature.</summary>
    private static ReadOnlySpan<byte> Tag(byte[] data, string signature)
    {
        int count = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(128));
        for (int i = 0; i < count; i++)
        {
            var entry = data.AsSpan(132 + 12 * i, 12);
            if (Signature(entry) == signature)
            {
                return data.AsSpan(BinaryPrimitives.ReadInt32BigEndian(entry[4..]), BinaryPrimitives.ReadInt32BigEndian(entry[8..]));
            }
        }
        throw new InvalidDataException("no " + signature + " tag");
    }

    /// <summary>A <c>curv</c> or <c>para</c> tone curve, taking values in [0, 1] to linear.</summary>
    private static Func<float, float> Curve(ReadOnlySpan<byte> body)
    {
        if (Signature(body) == "curv")
        {
            uint count = BinaryPrimitives.ReadUInt32BigEndian(body[8..]);
            if (count == 0) return x => x;
            if (count == 1)
            {
                float gamma = BinaryPrimitives.ReadUInt16BigEndian(body[12..]) / 256f;
                return x => MathF.Pow(x, gamma);
            }
            if (count > (body.Length - 12) / 2) throw new InvalidDataException("curve table ends early");
            var table = new float[count];
            for (int i = 0; i < table.Length; i++) table[i] = BinaryPrimitives.ReadUInt16BigEndian(body[(12 + 2 * i)..]) / 65535f;
            return x =>
            {
                float t = x * (table.Length - 1);
                int i = Math.Min((int)t, table.Length - 2);
                return table[i] + (table[i + 1] - table[i]) * (t - i);
            };
        }
        if (Signature(body) != "para") throw new InvalidDataException("unknown curve type");
        int type = BinaryPrimitives.ReadUInt16BigEndian(body[8..]);
        int given = type switch { 0 => 1, 1 => 3, 2 => 4, 3 => 5, 4 => 7, _ => throw new InvalidDataException("unknown function") };
        var p = new float[7];
        for (int i = 0; i < given; i++) p[i] = Fixed(body[(12 + 4 * i)..]);
        // Every type as y = (a·x + b)^g + e from x = d up, c·x + f below; parameters a type lacks stay 0.
        var (g, a, b, c, d, e, f) = type switch
        {
            0 => (p[0], 1f, 0f, 0f, 0f, 0f, 0f),
            1 => (p[0], p[1], p[2], 0f, -p[2] / p[1], 0f, 0f),
            2 => (p[0], p[1], p[2], 0f, -p[2] / p[1], p[3], p[3]),
            _ => (p[0], p[1], p[2], p[3], p[4], p[5], p[6]),
        };
        return x => x >= d ? MathF.Pow(MathF.Max(a * x + b, 0), g) + e : c * x + f;
    }

    private static string Signature(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes[..4]);

    private static float Fixed(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadInt32BigEndian(bytes) / 65536f;
}
