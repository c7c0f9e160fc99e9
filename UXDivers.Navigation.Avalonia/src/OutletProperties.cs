/*
 * Defines an inherited attached property that carries an OutletIdentifier on controls, with a
 * getter and setter that reject a null control.
 */
using Avalonia;
using Avalonia.Controls;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia;

/// <summary>
/// Contains all the properties necessary to bind a control to a navigation Outlet.
/// </summary>
public static class OutletProperties
{
    /// <summary>
    /// With inherits set to true, descendants of a control that has an identifier read the same
    /// value without setting it themselves.
    /// </summary>
    public static readonly AttachedProperty<OutletIdentifier?> OutletIdentifierProperty =
        AvaloniaProperty.RegisterAttached<Control, OutletIdentifier?>(
            "OutletIdentifier",
            typeof(OutletProperties),
            inherits: true);

    public static OutletIdentifier? GetOutletIdentifier(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(OutletIdentifierProperty);
    }

    public static void SetOutletIdentifier(Control control, OutletIdentifier value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(OutletIdentifierProperty, value);
    }
}
