/*
 * Holds what ColorMatcher.Analyse builds, which MatchTransform reads for each pixel: the tone
 * curve, the source L rank curve and the band transfers.
 */
namespace Tincture.Core;

public sealed record MatchAnalysis(Curve1D ToneMap, Curve1D SourceRank, BandTransfer[] Bands);
