using Avalonia.Media;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Represents a point/pin to be drawn on the map.
/// </summary>
public class MapPoint : MapElement
{
    /// <summary>
    /// The geographic position of the point.
    /// </summary>
    public GeoPosition Position { get; set; }

    /// <summary>
    /// The radius/size of the point in pixels.
    /// </summary>
    public double Size { get; set; } = 5;

    /// <summary>
    /// Optional label to display near the point (e.g., "1.0", "30.0").
    /// </summary>
    public string Label { get; set; }

    /// <summary>
    /// Parameterless constructor for XAML.
    /// </summary>
    public MapPoint() { }

    /// <summary>
    /// Creates a point element.
    /// </summary>
    public MapPoint(GeoPosition position, double size, Color color, System.DateTimeOffset dateTime, double distanceMeters, string label = null, bool animate = false)
    {
        Position = position;
        Size = size;
        Color = color;
        DateTime = dateTime;
        DistanceMeters = distanceMeters;
        Label = label;
        Animate = animate;
    }
}
