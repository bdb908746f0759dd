/*
 * Turns LUT files into Lut3D grids. Read picks a parser by extension, sending .cube and .3dl text
 * to Cube and ThreeDL and any other extension to the HaldClut image path. Both text parsers split
 * the text with Lines, trim and skip comment lines, and throw LutFormatException on the first
 * unusable line or when the entry count is not the cube of the grid size. ThreeDL reorders its
 * blue-fastest rows and scales integers to floats, so it yields the same red-fastest layout that
 * Cube reads directly.
 */
using System.Globalization;
using System.Numerics;

namespace Tincture.Core;

/// <summary>Readers for .cube and .3dl LUT text files, plus HaldCLUT images.</summary>
public static class LutReader
{
    /// <summary>
    /// The extension is lower-cased first, so .CUBE and .Cube also take the .cube branch.
    /// </summary>
    public static Lut3D Read(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".cube" => Cube(File.ReadAllText(path, System.Text.Encoding.UTF8)).Lut,
        ".3dl" => ThreeDL(File.ReadAllText(path, System.Text.Encoding.UTF8)),
        _ => HaldClut.LutFrom(ImageLoader.LoadExact(path)),
    };

    private static readonly char[] Separators = [' ', '\t'];

    /// <summary>
    /// Splitting on both CR and LF and dropping empty entries means CRLF endings and blank lines
    /// never reach the parsers as empty lines.
    /// </summary>
    private static IEnumerable<string> Lines(string text) =>
        text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Invariant culture means a value such as 0.5 parses the same on machines whose culture uses a
    /// comma as the decimal separator.
    /// </summary>
    private static bool TryFloat(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>The .cube format is lines of three floats with the red channel varying fastest, which is exactly our internal order.</summary>
    public static (Lut3D Lut, string? Title) Cube(string text)
    {
        int n = 0;
        string? title = null;
        var values = new List<Vector3>();
        foreach (var raw in Lines(text))
        {
            string line = raw.Trim(' ', '\t');
            if (line.Length == 0 || line[0] == '#') continue;
            var fields = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            switch (fields[0])
            {
                case "TITLE":
                    // The keyword is five characters, so slicing at 5 keeps the rest; TITLE "Warm
                    // film" becomes Warm film.
                    title = line[5..].Trim(' ', '\t').Trim('"');
                    continue;
                case "LUT_1D_SIZE":
                    throw new LutFormatException("1D LUTs are not supported");
                case "LUT_3D_SIZE":
                    // Sizes outside 2 to 256 are rejected; 256 cubed is 16,777,216 entries, which
                    // still fits an int. A later LUT_3D_SIZE line replaces an earlier one.
                    if (fields.Length != 2 || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) || s is < 2 or > 256)
                    {
                        throw new LutFormatException("bad LUT_3D_SIZE");
                    }
                    n = s;
                    // Reserving n cubed slots avoids repeated list growth; data lines before the
                    // size line are still accepted.
                    values.Capacity = Math.Max(values.Capacity, s * s * s);
                    continue;
                case "DOMAIN_MIN":
                case "DOMAIN_MAX":
                    if (fields.Length != 4 || !TryFloat(fields[1], out _) || !TryFloat(fields[2], out _) || !TryFloat(fields[3], out _)) throw new LutFormatException("bad " + fields[0]);
                    continue;
                case "LUT_3D_INPUT_RANGE":
                    if (fields.Length != 3 || !TryFloat(fields[1], out _) || !TryFloat(fields[2], out _)) throw new LutFormatException("bad input range");
                    continue;
            }
            // Any other line must be exactly three floats; the error message shows at most its
            // first 40 characters.
            if (fields.Length != 3 || !TryFloat(fields[0], out float x) || !TryFloat(fields[1], out float y) || !TryFloat(fields[2], out float z))
            {
                throw new LutFormatException("unexpected line “" + (line.Length > 40 ? line[..40] : line) + "”");
            }
            values.Add(new(x, y, z));
        }

        if (n <= 0) throw new LutFormatException("no LUT_3D_SIZE");
        // For LUT_3D_SIZE 17 this demands exactly 4913 data lines.
        if (values.Count != n * n * n) throw new LutFormatException($"expected {n * n * n} entries, found {values.Count}");
        return (new(n, values.ToArray()), title);
    }

    /// <summary>
    /// Autodesk .3dl: a shaper line whose length gives the grid size, then lines of three integers with the blue channel varying fastest.
    /// The output depth (10, 12 or 16 bits) is guessed from the largest value.
    /// </summary>
    public static Lut3D ThreeDL(string text)
    {
        int n = 0;
        var rows = new List<(int R, int G, int B)>();
        foreach (var raw in Lines(text))
        {
            string line = raw.Trim(' ', '\t');
            if (line.Length == 0 || line[0] == '#' || line.StartsWith("3DMESH", StringComparison.Ordinal) || line.StartsWith("Mesh", StringComparison.Ordinal)) continue;
            var fields = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var ints = new List<int>();
            foreach (var f in fields)
            {
                // Tokens that are not integers are dropped silently, so only the integer count of
                // a line decides how it is treated.
                if (int.TryParse(f, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v)) ints.Add(v);
            }
            // The first remaining line is the shaper, and its integer count becomes n: a shaper of
            // 17 values means a 17-point grid and 4913 rows.
            if (n == 0)
            {
                if (ints.Count < 2) throw new LutFormatException("missing shaper line");
                n = ints.Count;
            }
            else
            {
                if (ints.Count != 3) throw new LutFormatException("unexpected line “" + (line.Length > 40 ? line[..40] : line) + "”");
                rows.Add((ints[0], ints[1], ints[2]));
            }
        }
        if (n < 2 || rows.Count != n * n * n) throw new LutFormatException("wrong entry count");
        // The count check above guarantees at least eight rows, so Max never sees an empty list.
        int max = rows.Max(r => Math.Max(r.R, Math.Max(r.G, r.B)));
        // A largest value of 3900 picks 4095, treating the file as 12-bit; above 4095 it is
        // 16-bit, otherwise 10-bit.
        float divisor = max > 4095 ? 65535 : max > 1023 ? 4095 : 1023;
        var values = new Vector3[rows.Count];
        int i = 0;
        // Rows are read in file order with blue innermost and written to the red-fastest index;
        // with n = 2 the second row, r 0 g 0 b 1, lands at index 4.
        for (int r = 0; r < n; r++)
        {
            for (int g = 0; g < n; g++)
            {
                for (int b = 0; b < n; b++)
                {
                    var row = rows[i++];
                    values[r + n * (g + n * b)] = new Vector3(row.R, row.G, row.B) / divisor;
                }
            }
        }
        return new(n, values);
    }
}
