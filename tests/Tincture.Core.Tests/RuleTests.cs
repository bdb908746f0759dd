/*
 * Checks the rules the jobs rely on and the errors they raise. It covers the Oklab round trip and
 * where grey sits, that a pipeline with nothing to do leaves colours alone, and the direction of
 * each fine-tune control. It also checks that broken LUT, PNG, Hald and image files are refused
 * and how Load scales an image. Tests that need files write them to a temporary folder that
 * belongs to each instance and is deleted on Dispose.
 */
using System.Numerics;
using Tincture.Core;

namespace Tincture.Core.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public sealed class RuleTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tincture-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void OklabRoundTripsAndPlacesGreyOnItsAxis()
    {
        var random = new Random(3);
        for (var i = 0; i < 500; i++)
        {
            var c = new Vector3(random.NextSingle(), random.NextSingle(), random.NextSingle());
            Assert.True((ColorMath.OklabToSrgb(ColorMath.SrgbToOklab(c)) - c).Length() < 1e-4f, $"{c}");
        }
        var grey = ColorMath.SrgbToOklab(new Vector3(0.4613f)); // 18 % grey, encoded
        // This L matches ToneShapes.MidGrey, the contrast pivot.
        Assert.Equal(0.5646f, grey.X, 0.001f);
        // Grey's a and b must both be near zero, so its chroma is close to nothing.
        Assert.Equal(0f, new Vector2(grey.Y, grey.Z).Length(), 1e-4f);
    }

    [Fact]
    public void NoIntensityAndANeutralFineTuneLeaveColoursAlone()
    {
        // The look has contrast and a tint, but intensity 0 must cancel it. A pipeline with no
        // transform and the default fine tune must also give the identity.
        var look = new LookTransform(new LookAnalysis { Contrast = 1.15f, Tints = [new(0.05f, 0.05f)] }, new LookSettings());
        Assert.True(new GradePipeline(look, 0, default).MakeLut(17).MaxDeviationFromIdentity < 1e-5f);
        Assert.True(new GradePipeline(null, 1, default).MakeLut(17).MaxDeviationFromIdentity < 1e-5f);
    }

    [Fact]
    public void EachFineTuneMovesItsOwnWay()
    {
        // The sample is a slightly warm grey (r > g > b), so its Oklab b is already above zero and
        // the saturation check can compare against a multiple of it. The four FineTune arguments
        // are warmth, tint, contrast and saturation, in that order.
        static Vector3 Lab(FineTune tune, float grey) =>
            ColorMath.SrgbToOklab(new GradePipeline(null, 1, tune).MakeLut(33).Sample(new Vector3(grey, grey * 0.9f, grey * 0.8f)));
        var plain = Lab(default, 0.5f);

        Assert.True(Lab(new(1, 0, 0, 0), 0.5f).Z > plain.Z + 0.02f, "warmer is more amber");
        Assert.True(Lab(new(-1, 0, 0, 0), 0.5f).Z < plain.Z - 0.02f, "cooler is more blue");
        Assert.True(Lab(new(0, 1, 0, 0), 0.5f).Y > plain.Y + 0.02f, "tint towards magenta");
        Assert.True(Lab(new(0, 0, 0, 1), 0.5f).Z > plain.Z * 1.5f, "more saturation, more chroma");
        // Contrast is checked on both sides of mid grey: dark input must get darker and light
        // input lighter.
        Assert.True(Lab(new(0, 0, 1, 0), 0.2f).X < Lab(default, 0.2f).X - 0.01f, "more contrast, darker shadows");
        Assert.True(Lab(new(0, 0, 1, 0), 0.9f).X > Lab(default, 0.9f).X + 0.005f, "more contrast, brighter highlights");
    }

    /// <summary>
    /// Rows in order: no size line; size 2 but only two rows; size 1; a 1D size; a word in place of
    /// the last row; a 3dl with a shaper line but too few rows; a 3dl with no shaper.
    /// </summary>
    [Theory]
    [InlineData("x.cube", "0 0 0\n1 1 1\n")]
    [InlineData("x.cube", "LUT_3D_SIZE 2\n0 0 0\n1 1 1\n")]
    [InlineData("x.cube", "LUT_3D_SIZE 1\n0 0 0\n")]
    [InlineData("x.cube", "LUT_1D_SIZE 2\n0 0 0\n1 1 1\n")]
    [InlineData("x.cube", "LUT_3D_SIZE 2\n0 0 0\n0 0 1\n0 1 0\n0 1 1\n1 0 0\n1 0 1\n1 1 0\nwhite\n")]
    [InlineData("x.3dl", "0 1023\n0 0 0\n4095 4095 4095\n")]
    [InlineData("x.3dl", "no shaper here\n")]
    public void LutReaderRefusesBrokenFiles(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        Assert.Throws<LutFormatException>(() => LutReader.Read(path));
    }

    [Fact]
    public void APngThatEndsEarlyIsRefused()
    {
        var png = Png.Encode(TestChart.Make(64, 64), false);
        // The file is cut to half its bytes.
        Assert.Throws<PngException>(() => Png.Read(png[..(png.Length / 2)]));
    }

    [Fact]
    public void AFileThatIsNoImageNeedsADecoder()
    {
        var path = Path.Combine(_folder, "notes.jpg");
        File.WriteAllText(path, "not an image");
        // Decoder is static, so setting it to null stays in effect for any later test in the same
        // process.
        ImageLoader.Decoder = null;
        var error = Assert.Throws<ImageLoaderException>(() => ImageLoader.Load(path, 100));
        // The error message must name the file.
        Assert.Contains("notes.jpg", error.Message);
    }

    [Fact]
    public void AnImageThatIsNoHaldIsRefused()
    {
        // The three inputs are a non-square image, a square whose side is not a whole-number cube,
        // and a single pixel.
        Assert.Throws<HaldException>(() => HaldClut.LutFrom(new PixelBuffer(64, 32)));
        Assert.Throws<HaldException>(() => HaldClut.LutFrom(new PixelBuffer(100, 100)));
        Assert.Throws<HaldException>(() => HaldClut.LutFrom(new PixelBuffer(1, 1)));
    }

    [Fact]
    public void LoadScalesDownToTheLongerSideAndKeepsTheFileSize()
    {
        var path = Path.Combine(_folder, "Wide Photo.png");
        ImageLoader.WritePng(TestChart.Make(400, 200), path, false);

        // The longer side is scaled down to the limit of 100, giving 100×50. Width and Height keep
        // the file's size, and Name is the file name without its extension.
        var image = ImageLoader.Load(path, 100);
        Assert.Equal((100, 50, 400, 200, "Wide Photo"), (image.Pixels.Width, image.Pixels.Height, image.Width, image.Height, image.Name));
        // A limit equal to the longer side leaves the image at full size.
        Assert.Equal(400, ImageLoader.Load(path, 400).Pixels.Width);
    }
}
