/*
 * Tests that EditLearner can rebuild a known smooth grade from a before and after pair of the
 * shared test chart. Each test grades the chart with Grade and passes both images to Prepare with
 * a table size. It then calls Solve on the prepared system with a smoothness weight and checks the
 * fit: its error, how rough the table is, how much of the table the image covers, and how it
 * handles an after image of another size.
 */
using System.Numerics;
using Tincture.Core;

namespace Tincture.Core.Tests;

public sealed class EditLearnerTests
{
    /// <summary>
    /// Green takes in some red and two channels pass through powers, so the table must learn a
    /// change that mixes channels and is not linear. For example, (1, 0, 1) becomes (0.98, 0.05,
    /// 1).
    /// </summary>
    private static Vector3 Grade(Vector3 c) =>
        new(MathF.Pow(c.X, 0.8f) * 0.95f + 0.03f, c.Y * 0.9f + 0.05f * c.X, MathF.Pow(c.Z, 1.2f));

    private static readonly PixelBuffer Before = TestChart.Make(240, 160);

    private static PixelBuffer Graded(PixelBuffer image) =>
        new(image.Width, image.Height, image.Pixels.Select(Grade).ToArray());

    [Fact]
    public void LearnsASmoothGradeFromABeforeAndAfter()
    {
        var fit = EditLearner.Solve(EditLearner.Prepare(Before, Graded(Before), 33), 0.02f);

        Assert.True(fit.RmsError < 1.5f, $"fit error {fit.RmsError}");
        // The learned table is sampled at every before colour and compared with the exact grade.
        // The largest error in any single channel must stay under two 8-bit levels.
        var worst = Before.Pixels.Max(c => Num.MaxComponent(Vector3.Abs(fit.Lut.Sample(c) - Grade(c))));
        Assert.True(worst < 2f / 255, $"worst {worst * 255} levels");
    }

    [Fact]
    public void MoreSmoothnessGivesASmootherTableAndNoSmallerError()
    {
        // The system is prepared once and solved twice, so the smoothness weight is the only thing
        // that differs between the two fits.
        var system = EditLearner.Prepare(Before, Graded(Before), 17);
        var loose = EditLearner.Solve(system, 0.001f);
        var smooth = EditLearner.Solve(system, 0.5f);

        Assert.True(Roughness(smooth.Lut) < Roughness(loose.Lut));
        Assert.True(smooth.RmsError >= loose.RmsError);
    }

    [Fact]
    public void NodesNoColourReachesFollowTheirNeighbours()
    {
        // A grey just past one node: that node gathers nearly all of the weight 64, its neighbours less than 1 each.
        var fit = EditLearner.Solve(EditLearner.Prepare(
            new PixelBuffer(8, 8, new Vector3(0.5003f)), new PixelBuffer(8, 8, new Vector3(0.7f, 0.4f, 0.2f)), 17), 0.02f);

        // The image holds one colour, so only one of the 17³ = 4913 nodes counts as covered.
        Assert.Equal(1f / (17 * 17 * 17), fit.Coverage);
        // Every node, including the 4912 that no pixel reaches, must land within half a level of
        // the one target colour. This works only if smoothing spreads that value across the whole
        // table.
        Assert.All(fit.Lut.Values, v => Assert.True(Vector3.Distance(v, new Vector3(0.7f, 0.4f, 0.2f)) < 0.5f / 255));
    }

    [Fact]
    public void ResizesAnAfterOfTheSameShapeAndRefusesAnother()
    {
        // Doubling both sides keeps the 3:2 shape, so Prepare accepts it. The error bound is
        // looser than in the first test because of the resampling.
        var twice = Graded(Before).Resized(480, 320);
        Assert.True(EditLearner.Solve(EditLearner.Prepare(Before, twice, 17), 0.02f).RmsError < 6f);

        // 120×90 has a 4:3 shape, which differs from the before image's 3:2.
        Assert.Throws<EditLearnerException>(() => EditLearner.Prepare(Before, Graded(Before).Resized(120, 90), 17));
    }

    /// <summary>
    /// Adds up the squared differences between neighbouring nodes along all three axes. Inside the
    /// loops the same three indices are swapped, so r walks the first, then the second, then the
    /// third table index.
    /// </summary>
    private static float Roughness(Lut3D lut)
    {
        var sum = 0f;
        for (var b = 0; b < lut.Size; b++)
            for (var g = 0; g < lut.Size; g++)
                for (var r = 1; r < lut.Size; r++)
                    sum += Vector3.DistanceSquared(lut[r, g, b], lut[r - 1, g, b])
                        + Vector3.DistanceSquared(lut[g, r, b], lut[g, r - 1, b])
                        + Vector3.DistanceSquared(lut[g, b, r], lut[g, b, r - 1]);
        return sum;
    }
}
