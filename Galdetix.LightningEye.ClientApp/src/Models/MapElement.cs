using Avalonia.Media;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Base class for elements that can be displayed on the map.
/// </summary>
public abstract class MapElement : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Color of the element (fill color for points, stroke color for circles).
    /// </summary>
    public Color Color
    {
        get => _color;
        set
        {
            // Notification fires only on an actual change, so setting the same color again does
            // not redraw.
            if (_color != value)
            {
                _color = value;
                OnPropertyChanged(nameof(Color));
            }
        }
    }
    /// <summary>
    /// Elements with no color assigned draw blue.
    /// </summary>
    private Color _color = Colors.Blue;

    /// <summary>
    /// Whether the element should be animated.
    /// </summary>
    public bool Animate { get; set; }

    /// <summary>
    /// Timestamp for the element (e.g. flash time or station measurement time).
    /// </summary>
    public System.DateTimeOffset DateTime { get; set; }

    /// <summary>
    /// Distance in meters associated with this element (e.g. distance from sensor to flash).
    /// </summary>
    public double DistanceMeters { get; set; }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
