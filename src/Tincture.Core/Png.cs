/*
 * Parses PNG bytes into a floating-point pixel buffer and writes RGB pixel buffers back out as
 * PNG. Read walks the chunk list to collect the header fields, palette, transparency,
 * colour-profile flags and the IDAT data. It then validates the header, inflates the data and
 * passes it to Unfilter, once for a plain image or once for each Adam7 pass. Unfilter reverses
 * each row's filter and calls the local Sink for every pixel; Sink converts samples to 0–1 floats
 * through SampleAt and stores them at the pixel's full-image position. Encode runs the reverse
 * path, Sub-filtering rows, deflating them and framing each chunk with Chunk and its CRC.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text;
namespace Tincture.Core;
/// <summary>A from-scratch PNG reader and writer: all colour types and bit depths except 16-bit palettes.</summary>
public static class Png
{
    /// <summary>
    /// The fixed eight-byte PNG signature, checked by IsPng and Read and written first by Encode.
    /// </summary>
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Reads only the first eight bytes. A short, missing, locked or unreadable file gives false
    /// rather than an exception, since FileNotFoundException is an IOException.
    /// </summary>
    public static bool IsPng(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[8];
            // With throwOnEndOfStream false, ReadAtLeast returns the count actually read, so a
            // file under eight bytes fails the length test instead of throwing.
            return stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) == 8 && header.SequenceEqual(Signature);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static PngImage Read(string path) => Read(File.ReadAllBytes(path));

    public static PngImage Read(byte[] data)
    {
        if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature))
        {
            throw new PngException("not a PNG file");
        }
        int width = 0, height = 0, depth = 0, colourType = 0, interlace = 0;
        byte[]? palette = null, paletteAlpha = null, iccProfile = null;
        bool hasIcc = false;
        bool hasSrgb = false;
        var idat = new MemoryStream();
        int offset = 8;
        // Each chunk is a 4-byte big-endian length, a 4-byte ASCII type, the body and a 4-byte
        // CRC, which makes 12 bytes of framing. The loop stops at IEND or when fewer than eight
        // bytes remain, and it skips chunk types it does not handle.
        while (offset + 8 <= data.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset));
            string type = Encoding.ASCII.GetString(data, offset + 4, 4);
            // A negative length, or one whose body plus trailing CRC would run past the end, is
            // rejected before the body span is taken.
            if (length < 0 || offset + 12 + length > data.Length)
            {
                throw new PngException("truncated file");
            }
            var body = data.AsSpan(offset + 8, length);
            switch (type)
            {
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(body);
                    height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                    depth = body[8];
                    colourType = body[9];
                    // Byte 12 is the interlace method; bytes 10 and 11 are not read.
                    interlace = body[12];
                    break;
                case "PLTE": palette = body.ToArray(); break;
                // tRNS is kept as per-index alpha and is only used when decoding palette images.
                case "tRNS": paletteAlpha = body.ToArray(); break;
                case "iCCP":
                    // Profile name (Latin-1, null-terminated), then the profile zlib-compressed.
                    hasIcc = true;
                    // IndexOf finds the name's terminator, and adding 2 skips that byte and the
                    // one-byte compression method. Inflate returns null on corrupt data, so hasIcc
                    // can be true while iccProfile is null.
                    iccProfile = Inflate(body[(body.IndexOf((byte)0) + 2)..]);
                    break;
                case "sRGB": hasSrgb = true; break;
                // Image data may be split across several IDAT chunks, so their bodies are appended
                // in order.
                case "IDAT": idat.Write(body); break;
            }
            offset += 12 + length;
            if (type == "IEND")
            {
                break;
            }
        }
        if (width <= 0 || height <= 0)
        {
            throw new PngException("no image header");
        }
        // Caps the pixel count at 2^28 (16384 squared) before the pixel array is allocated; the
        // long multiply keeps large header values from overflowing.
        if ((long)width * height > 268_435_456L)
        {
            throw new PngException("image too large");
        }
        // Counts samples per pixel; a palette image has one sample, the palette index.
        int channels = colourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new PngException($"colour type {colourType}") };
        bool validDepth = depth is 1 or 2 or 4 or 8 or 16;
        // Truecolour and two-channel greyscale are 8 bits or deeper; only the other
        // types are packed sub-byte or palette samples.
        bool depthOk = ((colourType is 2 or 4 or 6) && depth >= 8)
            || (colourType is 0 or 3 && (colourType == 0 || depth != 16));
        // For example, a palette at depth 16 or RGB at depth 4 fails here, while greyscale accepts
        // every valid depth.
        if (!validDepth || !depthOk)
        {
            throw new PngException($"bit depth {depth} with colour type {colourType}");
        }
        if (colourType == 3 && palette == null)
        {
            throw new PngException("missing palette");
        }
        // Rewinds the collected IDAT stream so that decompression starts at its first byte.
        idat.Position = 0;
        using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
        using var inflated = new MemoryStream();
        zlib.CopyTo(inflated);
        byte[] raw = inflated.ToArray();

        int bitsPerPixel = channels * depth;
        // Filters look back one whole pixel, rounded up to one byte for sub-byte pixels: 1-bit
        // greyscale gives 1, 8-bit RGB gives 3 and 16-bit RGBA gives 8.
        int bpp = Math.Max(1, bitsPerPixel / 8); // bytes per pixel for filtering
        var pixels = new Vector3[width * height];
        // The largest sample value, e.g. 255 at depth 8 or 3 at depth 2; it normalises samples and
        // masks the packed sub-byte ones.
        int max = (1 << depth) - 1;
        // Reports whether the source carries alpha; the stored pixels have no alpha channel.
        bool alpha = colourType is 4 or 6 || (colourType == 3 && paletteAlpha != null);
        // Running offset into the inflated data, moved forward by each Unfilter call so the Adam7
        // passes are read one after another.
        int start = 0;

        // x is the column inside the current image or pass, and fullX and fullY give the pixel's
        // place in the whole image; the sample index is x times the channel count.
        void Sink(int x, int fullX, int fullY, ReadOnlySpan<byte> row)
        {
            float r, g, b, a = 1;
            switch (colourType)
            {
                case 0: r = g = b = SampleAt(row, x, depth, max) / (float)max; break;
                case 2:
                    r = SampleAt(row, x * 3, depth, max) / (float)max;
                    g = SampleAt(row, x * 3 + 1, depth, max) / (float)max;
                    b = SampleAt(row, x * 3 + 2, depth, max) / (float)max;
                    break;
                case 3:
                {
                    // Palette entries are 3 bytes each and are scaled by 255 whatever the index
                    // bit depth.
                    int i = SampleAt(row, x, depth, max);
                    if (i * 3 + 2 >= palette!.Length)
                    {
                        throw new PngException("palette index out of range");
                    }
                    r = palette[i * 3] / 255f;
                    g = palette[i * 3 + 1] / 255f;
                    b = palette[i * 3 + 2] / 255f;
                    // Indices past the end of tRNS keep alpha at 1.
                    if (paletteAlpha != null && i < paletteAlpha.Length)
                    {
                        a = paletteAlpha[i] / 255f;
                    }
                    break;
                }
                case 4:
                    r = g = b = SampleAt(row, x * 2, depth, max) / (float)max;
                    a = SampleAt(row, x * 2 + 1, depth, max) / (float)max;
                    break;
                default:
                    r = SampleAt(row, x * 4, depth, max) / (float)max;
                    g = SampleAt(row, x * 4 + 1, depth, max) / (float)max;
                    b = SampleAt(row, x * 4 + 2, depth, max) / (float)max;
                    a = SampleAt(row, x * 4 + 3, depth, max) / (float)max;
                    break;
            }
            // Alpha is dropped after this test: a fully transparent pixel is stored as black, and
            // any other alpha keeps its colour unchanged.
            pixels[fullY * width + fullX] = a > 0 ? new Vector3(r, g, b) : Vector3.Zero;
        }

        if (interlace == 0)
        {
            start = Unfilter(raw, start, width, height, bitsPerPixel, bpp, Sink, 0, 0, 1, 1);
        }
        else
        {
            // Adam7: seven reduced images, each filtered on its own.
            ReadOnlySpan<(int X0, int Y0, int StepX, int StepY)> passes = [
                (0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4),
                (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2)];
            foreach (var pass in passes)
            {
                // Ceiling division counts the columns this pass covers; e.g. width 10 with pass
                // (4,0,8,8) gives (10-4+7)/8 = 1 column, at x 4.
                int pw = (width - pass.X0 + pass.StepX - 1) / pass.StepX;
                int ph = (height - pass.Y0 + pass.StepY - 1) / pass.StepY;
                // Small images leave some passes empty, and an empty pass holds no bytes in the
                // data, so it is skipped.
                if (pw <= 0 || ph <= 0)
                {
                    continue;
                }
                start = Unfilter(raw, start, pw, ph, bitsPerPixel, bpp, Sink, pass.X0, pass.Y0, pass.StepX, pass.StepY);
            }
        }
        return new PngImage(new PixelBuffer(width, height, pixels), depth, alpha, hasIcc, hasSrgb, iccProfile);
    }

    delegate void RowSink(int x, int fullX, int fullY, ReadOnlySpan<byte> row);

    /// <summary>Undoes the per-row filters of one (sub-)image, handing each finished row to the sink.</summary>
    static int Unfilter(byte[] raw, int offset, int w, int h, int bitsPerPixel, int bpp,
        RowSink sink, int x0, int y0, int dx, int dy)
    {
        // Bytes per row, with partial bytes rounded up; e.g. 5 pixels at 1 bit gives 1 byte.
        int stride = (w * bitsPerPixel + 7) / 8;
        // The arrays are created fresh on each call and start zeroed, so the first row of an image
        // or pass reads 0 as its up values.
        var prior = new byte[stride];
        var row = new byte[stride];
        for (int y = 0; y < h; y++)
        {
            // Each row takes one filter-type byte plus stride data bytes.
            if (offset + 1 + stride > raw.Length)
            {
                throw new PngException("image data ends early");
            }
            int type = raw[offset];
            Array.Copy(raw, offset + 1, row, 0, stride);
            offset += 1 + stride;
            for (int i = 0; i < stride; i++)
            {
                // Bytes before the first whole pixel have no left or upper-left neighbour and use
                // 0. Because row is rewritten in place, left reads the byte already reconstructed,
                // which the filters depend on.
                int left = i >= bpp ? row[i - bpp] : 0;
                int up = prior[i];
                int upLeft = i >= bpp ? prior[i - bpp] : 0;
                // The byte cast wraps each sum modulo 256; type 3 averages left and up with
                // integer halving.
                row[i] = type switch
                {
                    0 => row[i],
                    1 => (byte)(row[i] + left),
                    2 => (byte)(row[i] + up),
                    3 => (byte)(row[i] + ((left + up) >> 1)),
                    4 => (byte)(row[i] + Paeth(left, up, upLeft)),
                    _ => throw new PngException($"filter {type}")
                };
            }
            // Each sink call receives the whole decoded row and picks out its own samples by x.
            var span = row.AsSpan();
            for (int x = 0; x < w; x++)
            {
                sink(x, x0 + x * dx, y0 + y * dy, span);
            }
            (row, prior) = (prior, row);
        }
        // Returns the offset just past this image's last row, where the next pass starts.
        return offset;
    }

    static byte[]? Inflate(ReadOnlySpan<byte> compressed)
    {
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress);
            using var output = new MemoryStream();
            zlib.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// index counts samples, not pixels. 16-bit samples are two big-endian bytes, and samples below
    /// 8 bits are packed with the high bits first. At depth 2 and index 5: bit 10, byte 1, shift
    /// 8-2-2 = 4, then mask with 3.
    /// </summary>
    static int SampleAt(ReadOnlySpan<byte> row, int index, int depth, int max)
    {
        if (depth == 16)
        {
            return (row[index * 2] << 8) | row[index * 2 + 1];
        }
        if (depth == 8)
        {
            return row[index];
        }
        int bit = index * depth;
        return (row[bit >> 3] >> (8 - depth - (bit & 7))) & max;
    }
    /// <summary>
    /// Picks whichever of left a, up b and upper-left c is nearest to a+b-c, with ties going to a,
    /// then b; e.g. a=10, b=20, c=15 gives p=15 and distances 5, 5, 0, so c.
    /// </summary>
    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>Writes an 8- or 16-bit RGB PNG.</summary>
    public static byte[] Encode(PixelBuffer image, bool sixteenBit)
    {
        int w = image.Width, h = image.Height;
        int bpp = sixteenBit ? 6 : 3;
        int stride = w * bpp;
        var raw = new byte[h * (stride + 1)];
        var row = new byte[stride];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Clamping before scaling makes out-of-range colours saturate instead of wrapping
                // in the casts.
                var color = Num.Clamp01(image[x, y]);
                if (sixteenBit)
                {
                    var c = color * 65535f;
                    BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 6), (ushort)Num.Round(c.X));
                    BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 6 + 2), (ushort)Num.Round(c.Y));
                    BinaryPrimitives.WriteUInt16BigEndian(row.AsSpan(x * 6 + 4), (ushort)Num.Round(c.Z));
                }
                else
                {
                    var c = color * 255f;
                    row[x * 3] = (byte)Num.Round(c.X);
                    row[x * 3 + 1] = (byte)Num.Round(c.Y);
                    row[x * 3 + 2] = (byte)Num.Round(c.Z);
                }
            }
            int rowStart = y * (stride + 1);
            // Each byte stores its difference from the byte one pixel (3 or 6 bytes) to its left,
            // wrapping modulo 256; e.g. 200 then 210 stores 10, and 250 then 5 stores 11.
            raw[rowStart] = 1; // Sub filter
            for (int i = 0; i < stride; i++)
            {
                // Differences are taken from row, the unfiltered values, so a decoder that adds
                // left back gets them again.
                int left = i >= bpp ? row[i - bpp] : 0;
                raw[rowStart + 1 + i] = (byte)(row[i] - left);
            }
        }
        using var stream = new MemoryStream();
        stream.Write(Signature);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        // Bytes 10 to 12 of IHDR stay zero, meaning compression and filter method 0 and no
        // interlacing.
        ihdr[8] = (byte)(sixteenBit ? 16 : 8);
        ihdr[9] = 2; // truecolour
        Chunk(stream, "IHDR", ihdr);
        // Declares sRGB with rendering intent 0.
        Chunk(stream, "sRGB", [0]);
        using (var compressed = new MemoryStream())
        {
            // Disposing the zlib stream flushes its final block, and leaveOpen keeps compressed
            // readable afterwards, so ToArray runs after this inner block ends.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                zlib.Write(raw);
            }
            Chunk(stream, "IDAT", compressed.ToArray());
        }
        Chunk(stream, "IEND", []);
        return stream.ToArray();
    }

    /// <summary>
    /// The CRC covers the type and body but not the length.
    /// </summary>
    static void Chunk(Stream s, string type, byte[] body)
    {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
        Encoding.ASCII.GetBytes(type, head[4..]);
        s.Write(head);
        s.Write(body);
        uint crc = Crc32(head[4..], body);
        Span<byte> crcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBytes, crc);
        s.Write(crcBytes);
    }
    /// <summary>
    /// Lookup table for the byte-at-a-time CRC-32 that PNG chunks carry, built once when the class
    /// is first used.
    /// </summary>
    static readonly uint[] CrcTable = MakeCrcTable();
    static uint[] MakeCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                // One bit step of the reflected CRC-32 division; eight steps give the remainder
                // for byte n.
                c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
            }
            t[n] = c;
        }
        return t;
    }
    /// <summary>
    /// Treats the type and the body as one message, starting from all ones and inverting at the
    /// end, as CRC-32 requires.
    /// </summary>
    static uint Crc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> body)
    {
        uint c = 0xffffffff;
        foreach (byte b in type)
        {
            c = CrcTable[(c ^ b) & 255] ^ (c >> 8);
        }
        foreach (byte b in body)
        {
            c = CrcTable[(c ^ b) & 255] ^ (c >> 8);
        }
        return c ^ 0xffffffff;
    }
}
