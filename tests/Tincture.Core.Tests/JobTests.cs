/*
 * Runs each way of making a LUT from start to finish: extracting a look, matching colours, reading
 * back a graded Hald image, and writing and reading every export format. Each test builds its
 * input in memory, makes a LUT through GradePipeline or HaldClut, and checks samples of it. Files
 * go into a temporary folder that belongs to the test class instance and is deleted on Dispose.
 */
using System.Numerics;
using Tincture.Core;

namespace Tincture.Core.Tests;

/// <summary>Each way of making a LUT, through the engine as the app joins it.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("tincture-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A photo's colours with every pixel changed by <paramref name="change"/>.</summary>
    private static PixelBuffer Graded(PixelBuffer image, Func<Vector3, Vector3> change) =>
        new(image.Width, image.Height, [.. image.Pixels.Select(change)]);

    /// <summary>
    /// Adds up the colours and divides by their count, which enumerates the sequence twice.
    /// </summary>
    private static Vector3 Mean(IEnumerable<Vector3> colours) =>
        colours.Aggregate(Vector3.Zero, (sum, c) => sum + c) / colours.Count();

    [Fact]
    public void LookFromAWarmPhotoWarmsGreyAndIsWritten()
    {
        // Each row is a ramp of 256 steps from black to the warm colour (1, 0.85, 0.65).
        var warm = new PixelBuffer(256, 64, [.. Enumerable.Range(0, 256 * 64).Select(i => i % 256 / 255f * new Vector3(1f, 0.85f, 0.65f))]);
        var analysis = LookExtractor.Analyse(warm);
        // The pipeline runs at intensity 1 with the default fine tune, and the table has 33 nodes
        // per side.
        var lut = new GradePipeline(new LookTransform(analysis, new LookSettings()), 1, default).MakeLut(33);
        var path = Path.Combine(_folder, "Warm Look.cube");
        LutWriter.Write(lut, LutFormat.Cube, "Warm Look", path);

        // The LUT is read back from the file, so the check covers both the writer and the reader.
        // A positive Oklab b for mid grey means grey moved towards yellow.
        var grey = ColorMath.SrgbToOklab(LutReader.Read(path).Sample(new Vector3(0.5f)));
        Assert.True(grey.Z > 0.01f, $"b of grey is {grey.Z}");
    }

    [Fact]
    public void MatchMovesTheSourceMeanToTheReference()
    {
        var source = TestChart.Make(300, 200);
        // The reference scales each channel down by a different amount and lifts all three by 0.1.
        var reference = Graded(source, c => new Vector3(0.1f) + c * new Vector3(0.6f, 0.75f, 0.9f));
        var analysis = ColorMatcher.Analyse(source, reference);
        var lut = new GradePipeline(new MatchTransform(analysis, new MatchSettings()), 1, default).MakeLut(33);

        var target = Mean(reference.Pixels);
        var before = (Mean(source.Pixels) - target).Length();
        var after = (Mean(source.Pixels.Select(lut.Sample)) - target).Length();
        // The LUT must cut the distance between the two means to under a quarter of what it was.
        Assert.True(after < before * 0.25f, $"distance {before} became {after}");
    }

    [Fact]
    public void MatchGivesEmptyBandsTheNearestFilledBandsColour()
    {
        // Black fills the darkest band and yellow the lightest; the four between are empty.
        var image = new PixelBuffer(600, 1, [.. Enumerable.Range(0, 600).Select(i => i < 550 ? Vector3.Zero : new Vector3(1f, 1f, 0f))]);
        // Source and reference are the same image. Band 4 is empty, and its nearest filled band is
        // 5, so it should take band 5's mean.
        var bands = ColorMatcher.Analyse(image, image).Bands;
        Assert.True((bands[4].SourceMean - bands[5].SourceMean).Length() < 1e-5f, $"{bands[4].SourceMean} against {bands[5].SourceMean}");
    }

    [Fact]
    public void HaldGradedAndReadBackGivesTheGrade()
    {
        static Vector3 Grade(Vector3 c) => new(c.X * c.X, 1 - c.Y, (c.Z + c.X) / 2);
        var path = Path.Combine(_folder, "graded.png");
        // A level-4 identity Hald gives a table of 16 nodes per side. LoadExact reads the graded
        // file back without any profile conversion.
        ImageLoader.WritePng(Graded(HaldClut.Identity(4), Grade), path, true);

        var lut = HaldClut.LutFrom(ImageLoader.LoadExact(path));
        Assert.Equal(16, lut.Size);
        // Checks every 37th node. Red varies fastest, so node 37 is (5, 2, 0) / 15.
        for (var i = 0; i < lut.Values.Length; i += 37)
        {
            var node = new Vector3(i % 16, i / 16 % 16, i / 256) / 15f;
            Assert.True((lut.Values[i] - Grade(node)).Length() < 1e-4f, $"node {i}");
        }
    }

    [Theory]
    [InlineData(LutFormat.Cube, 1e-5f)]
    [InlineData(LutFormat.ThreeDL, 1 / 4095f)]
    [InlineData(LutFormat.Hald, 0.02f)]
    public void ExportedLutsReadBack(LutFormat format, float tolerance)
    {
        // The test table swaps channels, scales one and takes a square root of another, so a
        // reader that mixes up channel order or interpolation would fail.
        var lut = Lut3D.Build(17, c => new Vector3(c.Z, c.X * 0.8f + 0.1f, MathF.Sqrt(c.Y)));
        var path = Path.Combine(_folder, "export." + format.Extension());
        LutWriter.Write(lut, format, "Export", path);

        var read = LutReader.Read(path);
        // The fixed seed makes the 200 sample points the same on every run.
        var random = new Random(7);
        for (var i = 0; i < 200; i++)
        {
            var c = new Vector3(random.NextSingle(), random.NextSingle(), random.NextSingle());
            Assert.True(Num.MaxComponent(Vector3.Abs(read.Sample(c) - lut.Sample(c))) <= tolerance, $"{format} at {c}");
        }
    }
}
