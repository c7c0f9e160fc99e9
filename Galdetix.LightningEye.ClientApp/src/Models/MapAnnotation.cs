using Galdetix.LightningEye.ClientApp.Helpers;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Represents the data for a map annotation tooltip.
/// </summary>
public class MapAnnotation
{
    /// <summary>
    /// Tooltip title, the formatted date/time of the element.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// First line of detail, the formatted distance of the element.
    /// </summary>
    public string PrimaryInfo { get; set; } = string.Empty;

    /// <summary>
    /// Second line of detail.
    /// </summary>
    public string SecondaryInfo { get; set; } = string.Empty;

    /// <summary>
    /// The geographic position the tooltip should be anchored to.
    /// </summary>
    public GeoPosition AnchorPosition { get; set; }

    /// <summary>
    /// The map element that was tapped, if any (used for highlighting).
    /// </summary>
    public MapElement SourceElement { get; set; }

    /// <summary>
    /// Creates an annotation from a map point (e.g. sensor or flash).
    /// </summary>
    public static MapAnnotation FromPoint(MapPoint point)
    {
        return new MapAnnotation
        {
            Title = FormatDateTime(point.DateTime),
            PrimaryInfo = FormatDistance(point.DistanceMeters),
            SecondaryInfo = string.Empty,
            AnchorPosition = point.Position,
            SourceElement = point
        };
    }

    /// <summary>
    /// Creates an annotation from a map circle (e.g. strike radius), using the clicked position rather than the center.
    /// </summary>
    public static MapAnnotation FromCircle(MapCircle circle, GeoPosition centerPosition, GeoPosition clickPosition)
    {
        return new MapAnnotation
        {
            Title = FormatDateTime(circle.DateTime),
            PrimaryInfo = FormatDistance(circle.Distance),
            SecondaryInfo = string.Empty,
            AnchorPosition = clickPosition,
            SourceElement = circle
        };
    }

    private static string FormatDateTime(System.DateTimeOffset dateTime)
    {
        return DateTimeHelper.FormatDateTime(dateTime);
    }

    /// <summary>
    /// Meters are converted to kilometres before unit conversion. Values of 10 or more show no
    /// decimals, e.g. 12.4 → "12 km", and smaller ones show one, e.g. 3.46 → "3.5 km".
    /// </summary>
    private static string FormatDistance(double meters)
    {
        var displayDistance = UnitsHelper.ToDisplay(meters / 1000.0);
        var unitLabel = UnitsHelper.UnitLabel;
        return displayDistance >= 10 ? $"{displayDistance:F0} {unitLabel}" : $"{displayDistance:F1} {unitLabel}";
    }
}
