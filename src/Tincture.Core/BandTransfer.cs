using System.Numerics;

namespace Tincture.Core;

/// <summary>One colour-matrix band: source and reference AB means, and the MKL matrix.</summary>
public readonly record struct BandTransfer(Vector2 SourceMean, Vector2 ReferenceMean, Vector3 Matrix);
