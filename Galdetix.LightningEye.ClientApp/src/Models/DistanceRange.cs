namespace Galdetix.LightningEye.ClientApp.Models;

public readonly record struct DistanceRange(int MinDistance, int MaxDistance, int Index)
{
    /// <summary>Returns the size of the distance range (max - min), never negative.</summary>
    public int RangeSize => Math.Max(0, MaxDistance - MinDistance);
}
