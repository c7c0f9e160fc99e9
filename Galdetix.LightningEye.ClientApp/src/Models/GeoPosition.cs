namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Represents a geographic position with latitude and longitude coordinates.
/// </summary>
public readonly struct GeoPosition
{
    public double Latitude { get; }
    public double Longitude { get; }

    public GeoPosition(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    /// <summary>
    /// Empty is the point (0, 0), which is also a real position, so it cannot tell "unset" apart
    /// from a genuine equator/meridian fix.
    /// </summary>
    public static GeoPosition Empty => new GeoPosition(0, 0);

    /// <summary>
    /// Six decimals keep about 0.1 m of precision, e.g. (51.500000, -0.120000).
    /// </summary>
    public override string ToString() => $"({Latitude:F6}, {Longitude:F6})";
}
