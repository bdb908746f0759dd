namespace Tincture.Core;

/// <summary>The fine-tune controls, each −1 to 1 with 0 leaving the grade as it is.</summary>
public readonly record struct FineTune(float Temperature, float Tint, float Contrast, float Saturation)
{
    public bool IsNeutral => Temperature == 0 && Tint == 0 && Contrast == 0 && Saturation == 0;
}
