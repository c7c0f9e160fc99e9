using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Styling;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// A transition that automatically slides a visual from one direction to another
/// Increments or decrements TranslateTransform.X|Y by the the size of the host.
/// If slide is in X direction:
///     +host.Bounds.W for right slide
///     -host.Bounds.W for left slide
/// If slide is in Y direction:
///     +host.Bounds.H for bottom slide
///     -host.Bounds.H for top slide
/// </summary>
public class SlideTransition: TranslateTransition
{
    /// <summary>
    /// Specifies the direction the visual will slide into view from.
    /// </summary>
    public enum SlideDirection
    {
        /// <summary>
        /// Slide from left to right.
        /// </summary>
        Left,

        /// <summary>
        /// Slide from top to bottom.
        /// </summary>
        Top,

        /// <summary>
        /// Slide from right to left.
        /// </summary>
        Right,

        /// <summary>
        /// Slide from bottom to top.
        /// </summary>
        Bottom
    }

    /// <summary>
    /// Defaults to Bottom, so a transition with no direction set moves vertically.
    /// </summary>
    public static readonly StyledProperty<SlideDirection> DirectionProperty =
        AvaloniaProperty.Register<SlideTransition, SlideDirection>(
            nameof(Direction), SlideDirection.Bottom);

    /// <summary>
    /// Gets or sets the direction from which the visual slides into view.
    /// </summary>
    public SlideDirection Direction
    {
        get => GetValue(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    /// <summary>
    /// Calculates the slide distance based on visual dimensions and slide direction.
    /// Uses Bounds.Width/Height or host's width/height to determine how far to slide.
    /// </summary>
    protected static (double x, double y) CalculateSlideDistance(
        Visual target,
        SlideDirection direction)
    {
        ArgumentNullException.ThrowIfNull(target);

        var bounds = target.Bounds;
        double width = bounds.Width;
        double height = bounds.Height;
        
        // If bounds report 0 (Visual not measured), fall back to reasonable defaults
        // These defaults ensure offscreen until layout completes
        if (double.IsNaN(width) || width <= 0)
        {
            width = 300; // Sufficient to move offscreen left/up
        }
        if (double.IsNaN(height) || height <= 0)
        {
            height = 200; // Sufficient to move offscreen for general UI
        }
        
        // Left and Top negate the size, so Left on a 300-wide host gives (-300, 0); an undefined
        // enum value gives no movement.
        return direction switch
        {
            SlideDirection.Left => (-width, 0),
            SlideDirection.Right => (width, 0),
            SlideDirection.Top => (0, -height),
            SlideDirection.Bottom => (0, height),
            _ => (0, 0)
        };
    }
}
