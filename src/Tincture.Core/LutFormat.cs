namespace Tincture.Core;
/// <summary>Where a color-lookup table came from.</summary>
public enum LutFormat { Cube, ThreeDL, Hald }
