namespace Tincture.Core;

/// <summary>A text or image form a cube can be written as.</summary>
public static class LutFormats
{
    /// <summary>File extension, without the dot.</summary>
    public static string Extension(this LutFormat f) => f switch
    {
        LutFormat.Cube => "cube",
        LutFormat.ThreeDL => "3dl",
        _ => "png",
    };

    /// <summary>Display title; PNG only after its HALD form, so the distinction stays marked.</summary>
    public static string Title(this LutFormat f) => f switch
    {
        LutFormat.Cube => ".cube",
        LutFormat.ThreeDL => ".3dl",
        _ => "HALD .png",
    };

    /// <summary>What reads the written form directly.</summary>
    public static string Compatibility(this LutFormat f) => f switch
    {
        LutFormat.Cube => "Photoshop, Lightroom profiles, Premiere, After Effects, DaVinci Resolve, Affinity Photo, Capture One",
        LutFormat.ThreeDL => "Photoshop, Autodesk Flame and Lustre, Nuke, DaVinci Resolve",
        _ => "Affinity Photo, GIMP (G'MIC), darktable, RawTherapee, ImageMagick",
    };

    /// <summary>Reads a file extension as a form, without the dot; null when this build cannot read it.</summary>
    public static LutFormat? FromExtension(string extension) =>
        extension.TrimStart('.').ToLowerInvariant() switch
        {
            "cube" => LutFormat.Cube,
            "3dl" => LutFormat.ThreeDL,
            "png" => LutFormat.Hald,
            _ => null,
        };
}

/// <summary>A LUT file could not be read, and <see cref="Exception.Message"/> says why plainly.</summary>
public sealed class LutFormatException(string why) : Exception($"The LUT file could not be read: {why}.");

/// <summary>
/// Writes a cube as a .cube, .3dl or HALD image file.
/// </summary>
public static class LutWriter
{
    /// <summary>The generator named in the comments of written files.</summary>
    public const string Generator = "Tincture";

    /// <summary>
    /// Without a byte order mark, the file's first bytes are its first keyword.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);

    /// <summary>The cube as .cube text, with six decimals per value.</summary>
    public static string Cube(Lut3D lut, string title)
    {
        // Each value line is 27 characters, for example "0.000000 0.000000 0.000000\n". The 256
        // extra covers the header and a title of up to 120 characters.
        var s = new System.Text.StringBuilder(lut.Values.Length * 27 + 256);
        s.Append("TITLE \"").Append(SanitizedTitle(title)).Append("\"\n");
        s.Append("# Created with ").Append(Generator).Append(". Input: sRGB-encoded (display-referred) RGB.\n");
        s.Append("LUT_3D_SIZE ").Append(lut.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        s.Append("DOMAIN_MIN 0.0 0.0 0.0\n");
        s.Append("DOMAIN_MAX 1.0 1.0 1.0\n");
        foreach (var v in lut.Values)
        {
            AppendFixed6(v.X, s);
            s.Append(' ');
            AppendFixed6(v.Y, s);
            s.Append(' ');
            AppendFixed6(v.Z, s);
            s.Append('\n');
        }
        return s.ToString();
    }

    /// <summary>The cube as .3dl text: a 10-bit input shaper line, then 12-bit outputs with blue fastest.</summary>
    public static string ThreeDL(Lut3D lut)
    {
        var size = lut.Size;
        var s = new System.Text.StringBuilder(size * size * size * 16 + 256);
        s.Append("# Created with ").Append(Generator).Append(". Input: sRGB-encoded (display-referred) RGB.\n");
        for (var i = 0; i < size; i++)
        {
            if (i > 0) s.Append(' ');
            // The shaper runs from 0 at i = 0 to 1023 at i = size − 1.
            s.Append(Num.Round((float)(i * 1023) / (size - 1)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        s.Append('\n');
        // With red outermost and blue innermost, blue changes fastest, as this form expects.
        for (var r = 0; r < size; r++)
            for (var g = 0; g < size; g++)
                for (var b = 0; b < size; b++)
                {
                    // Clamping before scaling keeps every output within the 12-bit range 0–4095.
                    var v = Num.Clamp01(lut[r, g, b]) * 4095f;
                    s.Append(Num.Round(v.X).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                     .Append(Num.Round(v.Y).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                     .Append(Num.Round(v.Z).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                }
        return s.ToString();
    }

    /// <summary>Writes <paramref name="path"/> in the form named by <paramref name="format"/>.</summary>
    public static void Write(Lut3D lut, LutFormat format, string title, string path)
    {
        switch (format)
        {
            case LutFormat.Cube:
                WriteAtomically(path, Utf8.GetBytes(Cube(lut, title)));
                break;
            case LutFormat.ThreeDL:
                WriteAtomically(path, Utf8.GetBytes(ThreeDL(lut)));
                break;
            default:
                ImageLoader.WritePng(HaldClut.Image(lut, 8), path, true);
                break;
        }
    }

    /// <summary>Replaces the file in one step, so a failed export leaves whatever was there before it.</summary>
    internal static void WriteAtomically(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        // The staging file sits in the same directory so the move is a rename that replaces the
        // target in one step. The process id keeps two processes exporting the same path from
        // sharing one staging file.
        var staging = Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileName(full)}.{Environment.ProcessId}.tmp");
        File.WriteAllBytes(staging, bytes);
        File.Move(staging, full, overwrite: true);
    }

    /// <summary>
    /// The file's TITLE, reduced to ASCII: decomposed then stripped of marks, which is what takes a
    /// precomposed accent apart into its letter and its mark, so <c>É</c> arrives as <c>E</c>;
    /// the quote and the rest is dropped, and it is cut at 120 characters. Never empty.
    /// </summary>
    internal static string SanitizedTitle(string title)
    {
        var decomposed = new System.Text.StringBuilder();
        // Removing non-spacing marks after FormD is what turns a precomposed accent into its bare
        // letter.
        foreach (var ch in title.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                decomposed.Append(ch);

        var kept = new System.Text.StringBuilder();
        foreach (var ch in decomposed.ToString().Normalize(System.Text.NormalizationForm.FormC))
            if (ch >= ' ' && ch < 0x7F && ch != '"') kept.Append(ch);
        var trimmed = kept.ToString().Trim(' ');
        // A title with nothing left after filtering, such as one written only in non-Latin script,
        // becomes "Untitled".
        return trimmed.Length == 0 ? "Untitled" :
            trimmed.Length > 120 ? trimmed[..120] : trimmed;
    }

    /// <summary>
    /// Writes a value clamped to 0–1 with six decimals, rounded half away from zero,
    /// independent of the current culture.
    /// </summary>
    internal static void AppendFixed6(float v, System.Text.StringBuilder s)
    {
        // Clamp01 keeps the value non-negative, so the whole part is 0 or 1 and the remainder is
        // the six decimals. For example, 0.1234565 becomes 123457 and is written as "0.123457",
        // and 1.0 is written as "1.000000".
        var sixths = (long)Math.Round(Num.Clamp01(v) * 1e6, MidpointRounding.AwayFromZero);
        s.Append((sixths / 1_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('.');
        // D6 keeps leading zeros in the decimals, so 5000 is written as "0.005000" and not
        // "0.5000".
        s.Append((sixths % 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture));
    }
}
