/*
 * Builds small matrix/TRC ICC profiles byte by byte and checks what IccProfile.Parse, ToSrgb and
 * the image loader do with them. Profile writes the header, the tag table and the tag bodies.
 * Curve and Body build single tags, and Iccp wraps a whole profile in a PNG iCCP chunk. The
 * expected values come from Encoded: with a gamma-one curve and the sRGB colorants, the stored
 * values act as linear sRGB, so the converted result should be their sRGB encoding.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text;

namespace Tincture.Core.Tests;

public sealed class IccProfileTests
{
    // D50 colorants of the sRGB and Display P3 primaries.
    static readonly double[] SrgbColorants = [0.4360747, 0.2225045, 0.0139322, 0.3850649, 0.7168786, 0.0971045, 0.1430804, 0.0606169, 0.7141733];
    static readonly double[] P3Colorants = [0.515102, 0.241182, -0.001050, 0.291965, 0.692236, 0.041882, 0.157153, 0.066582, 0.784378];
    /// <summary>
    /// A curv with one entry is a gamma. Encode16 scales a single entry by 256, so 1.0 is stored as
    /// 256.
    /// </summary>
    static readonly byte[] GammaOne = Curve("curv", [1.0]);

    [Fact]
    public void LoadConvertsAPngCarryingAProfileAndLoadExactLeavesItAsStored()
    {
        var stored = new PixelBuffer(1, 1, new Vector3(0.2f, 0.6f, 0.8f));
        var png = Png.Encode(stored, sixteenBit: true);
        var path = Path.GetTempFileName();
        try
        {
            // Encode writes IHDR, then a 13-byte sRGB chunk at offset 33: replace it, then keep it beside the profile.
            File.WriteAllBytes(path, [.. png[..33], .. Iccp(Profile("RGB ", SrgbColorants, GammaOne)), .. png[46..]]);
            // Once the sRGB chunk is gone, Load applies the profile and encodes the stored values,
            // for example 0.2 becomes Encoded(0.2). LoadExact gives back the stored value.
            AssertNear(new Vector3(Encoded(0.2), Encoded(0.6), Encoded(0.8)), ImageLoader.Load(path, 64).Pixels[0, 0]);
            AssertNear(stored[0, 0], ImageLoader.LoadExact(path)[0, 0]);

            // This time bytes 33 to 46 are kept, so the sRGB chunk is still there and the iCCP
            // chunk follows it. Load is expected to leave the values as stored.
            File.WriteAllBytes(path, [.. png[..46], .. Iccp(Profile("RGB ", SrgbColorants, GammaOne)), .. png[46..]]);
            AssertNear(stored[0, 0], ImageLoader.Load(path, 64).Pixels[0, 0]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ToSrgbTakesColorantsThroughTheMatrixAndClamps()
    {
        var image = new PixelBuffer(2, 1, [new(0.2f, 0.5f, 0.8f), new(1, 0, 0)]);
        // The null-forgiving operator is needed because Parse returns null for a profile it cannot
        // read.
        var srgb = IccProfile.Parse(Profile("RGB ", SrgbColorants, GammaOne))!.ToSrgb(image);
        AssertNear(new Vector3(Encoded(0.2), Encoded(0.5), Encoded(0.8)), srgb[0, 0]);
        // Display P3 red lies outside sRGB: about (1.22, -0.04, -0.02) before clamping.
        AssertNear(new Vector3(1, 0, 0), IccProfile.Parse(Profile("RGB ", P3Colorants, GammaOne))!.ToSrgb(image)[1, 0]);
    }

    /// <summary>
    /// Worked rows follow. An empty curv is the identity. A three-entry table interpolates: 0.25
    /// sits halfway between entries 0 and 0.25, giving 0.125. Para type 1 with a=2 and b=-0.5 gives
    /// 0 below 0.25 and (1 - 0.5)² = 0.25 at 0.5. Type 2 adds c = 0.1. Type 3 uses cX = 0.05 below
    /// d = 0.2. Type 4 uses cX + f = 0.25 below d and (aX + b)² + e = 0.35 above it.
    /// </summary>
    [Theory]
    [InlineData("curv", new double[0], 0.1, 0.1, 0.5, 0.5)]
    [InlineData("curv", new[] { 2.0 }, 0.1, 0.01, 0.5, 0.25)]
    [InlineData("curv", new[] { 0, 0.25, 1 }, 0.25, 0.125, 0.75, 0.625)]
    [InlineData("para", new[] { 0, 2.0 }, 0.1, 0.01, 0.5, 0.25)]
    [InlineData("para", new[] { 1, 2, 2, -0.5 }, 0.1, 0, 0.5, 0.25)]
    [InlineData("para", new[] { 2, 2, 2, -0.5, 0.1 }, 0.1, 0.1, 0.5, 0.35)]
    [InlineData("para", new[] { 3, 2, 1, 0, 0.5, 0.2 }, 0.1, 0.05, 0.5, 0.25)]
    [InlineData("para", new[] { 4, 2, 1, 0, 0.5, 0.2, 0.1, 0.2 }, 0.1, 0.25, 0.5, 0.35)]
    public void ToSrgbDecodesEachCurveKind(string type, double[] values, double low, double lowLinear, double high, double highLinear)
    {
        var image = new PixelBuffer(2, 1, [new((float)low), new((float)high)]);
        var srgb = IccProfile.Parse(Profile("RGB ", SrgbColorants, Curve(type, values)))!.ToSrgb(image);
        AssertNear(new Vector3(Encoded(lowLinear)), srgb[0, 0]);
        AssertNear(new Vector3(Encoded(highLinear)), srgb[1, 0]);
    }

    [Fact]
    public void ParseGivesNullForWhatItCannotRead()
    {
        var good = Profile("RGB ", SrgbColorants, GammaOne);
        Assert.NotNull(IccProfile.Parse(good));
        // Both the GRAY and CMYK colour spaces are expected to give null, even with RGB tags
        // present.
        Assert.Null(IccProfile.Parse(Profile("GRAY", SrgbColorants, GammaOne)));
        Assert.Null(IccProfile.Parse(Profile("CMYK", SrgbColorants, GammaOne)));
        // Para function type 5 is expected to give null.
        Assert.Null(IccProfile.Parse(Profile("RGB ", SrgbColorants, Curve("para", [5, 2.0]))));
        // This keeps a curv's type and reserved bytes, then gives an entry count far larger than
        // the bytes that follow it.
        Assert.Null(IccProfile.Parse(Profile("RGB ", SrgbColorants, [.. Curve("curv", [0, 1])[..8], 0x7f, 0xff, 0xff, 0xff])));
        var lastTagMissing = good.ToArray();
        // Byte 131 is the low byte of the tag count, so setting it to 5 drops the sixth tag, bTRC.
        lastTagMissing[131] = 5;
        Assert.Null(IccProfile.Parse(lastTagMissing));
        // Every cut-short copy of the profile, from empty up to one byte short, must give null.
        for (int length = 0; length < good.Length; length++) Assert.Null(IccProfile.Parse(good[..length]));
    }

    /// <summary>A matrix/TRC profile with colour space <paramref name="space"/>, the colorants given and one curve for all three channels.</summary>
    static byte[] Profile(string space, double[] colorants, byte[] curve)
    {
        var tags = new List<(string Signature, byte[] Body)>();
        for (int i = 0; i < 3; i++)
        {
            // Each colorant tag takes the next three values as s15Fixed16 numbers (value × 65536,
            // rounded).
            tags.Add(($"{"rgb"[i]}XYZ", Body("XYZ ", colorants.Skip(3 * i).Take(3).Select(v => (int)Math.Round(v * 65536)).ToArray())));
            tags.Add(($"{"rgb"[i]}TRC", curve));
        }
        // The first 132 bytes are the 128-byte header plus the 4-byte tag count, and each table
        // entry takes 12 bytes. With six tags, the first body starts at 204.
        int offset = 132 + 12 * tags.Count;
        var data = new byte[offset + tags.Sum(t => t.Body.Length)];
        // Writes the colour space at byte 16 and the "XYZ " connection space right after it, at
        // byte 20.
        Encoding.ASCII.GetBytes(space + "XYZ ", data.AsSpan(16));
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(128), tags.Count);
        for (int i = 0; i < tags.Count; i++)
        {
            var entry = data.AsSpan(132 + 12 * i);
            Encoding.ASCII.GetBytes(tags[i].Signature, entry);
            BinaryPrimitives.WriteInt32BigEndian(entry[4..], offset);
            BinaryPrimitives.WriteInt32BigEndian(entry[8..], tags[i].Body.Length);
            // The bodies are packed back to back. The one curve is copied three times, so each TRC
            // tag has its own offset.
            tags[i].Body.CopyTo(data, offset);
            offset += tags[i].Body.Length;
        }
        return data;
    }

    /// <summary>A <c>curv</c> tag from its entries (one entry being a gamma), or a <c>para</c> tag from its function type and parameters.</summary>
    static byte[] Curve(string type, double[] values) => type == "curv"
        ? Body(type, [values.Length, .. values.Chunk(2).Select(pair =>
            Encode16(pair[0], values.Length) << 16 | (pair.Length > 1 ? Encode16(pair[1], values.Length) : 0))])
        : Body(type, [(int)values[0] << 16, .. values.Skip(1).Select(v => (int)Math.Round(v * 65536))]);

    /// <summary>
    /// Scales a curv entry. A single entry is a u8Fixed8 gamma scaled by 256, and table entries are
    /// 16-bit values scaled by 65535. The Curve lambda packs two entries per word and pads an odd
    /// last entry with zero.
    /// </summary>
    static int Encode16(double value, int count) => (int)Math.Round(value * (count == 1 ? 256 : 65535));

    /// <summary>A tag body: its type, four reserved bytes, then big-endian 32-bit words.</summary>
    static byte[] Body(string type, int[] words)
    {
        // Eight header bytes come first: the four-letter type and four reserved bytes.
        var body = new byte[8 + 4 * words.Length];
        Encoding.ASCII.GetBytes(type, body);
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(8 + 4 * i), words[i]);
        return body;
    }

    /// <summary>An iCCP chunk holding <paramref name="profile"/>; the reader does not check its CRC.</summary>
    static byte[] Iccp(byte[] profile)
    {
        using var compressed = new MemoryStream();
        // The zlib stream must be disposed, which ends the inner block, before the compressed
        // bytes are read. leaveOpen keeps the MemoryStream usable after that.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(profile);
        // The body holds the profile name "icc", its null terminator, and the compression method
        // byte 0, followed by the zlib data.
        byte[] body = [.. "icc\0\0"u8, .. compressed.ToArray()];
        // The 12 extra bytes are the length, the chunk type and the CRC. The CRC bytes stay zero.
        var chunk = new byte[12 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, body.Length);
        "iCCP"u8.CopyTo(chunk.AsSpan(4));
        body.CopyTo(chunk, 8);
        return chunk;
    }

    /// <summary>
    /// The sRGB transfer function, which turns a linear value into its encoded value.
    /// </summary>
    static float Encoded(double linear) => (float)(linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055);

    /// <summary>
    /// Checks that the Euclidean distance between the two colours is under 3e-3.
    /// </summary>
    static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 3e-3f, $"expected {expected}, got {actual}");
}
