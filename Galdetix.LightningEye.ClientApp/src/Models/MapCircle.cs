using Avalonia.Media;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Represents a circle to be drawn on the map.
/// </summary>
public class MapCircle : MapElement
{
    /// <summary>
    /// The radius of the circle in meters.
    /// </summary>
    public double Distance { get; set; }

    /// <summary>
    /// The thickness of the circle stroke.
    /// </summary>
    public double Thickness { get; set; } = 2;

    /// <summary>
    /// Parameterless constructor for XAML.
    /// </summary>
    public MapCircle() { }

    /// <summary>
    /// Creates a circle element.
    /// </summary>
    public MapCircle(double distance, Color color, System.DateTimeOffset dateTime, double thickness = 2, bool animate = false)
    {
        Distance = distance;
        DistanceMeters = distance;
        Color = color;
        DateTime = dateTime;
        Thickness = thickness;
        Animate = animate;
    }
}
