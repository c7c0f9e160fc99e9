using System;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Services;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia.Helpers;

namespace Galdetix.LightningEye.ClientApp.Helpers;

/// <summary>
/// Converts distances between kilometres, which the sensor and the view models use, and the
/// distance unit the user chose.
/// </summary>
public static class UnitsHelper
{
    private const double KmPerMile = 1.609344;
    private const double KmPerNauticalMile = 1.852;

    private static DistanceUnitsPreference Units =>
        ServiceLocator.Services.GetRequiredService<ISystemSettingsService>().GetUserSettings().DistanceUnits;

    public static double ToDisplay(double km) => Units switch
    {
        DistanceUnitsPreference.Miles => km / KmPerMile,
        DistanceUnitsPreference.NauticalMiles => km / KmPerNauticalMile,
        _ => km
    };

    public static double FromDisplay(double value) => Units switch
    {
        DistanceUnitsPreference.Miles => value * KmPerMile,
        DistanceUnitsPreference.NauticalMiles => value * KmPerNauticalMile,
        _ => value
    };

    public static string UnitLabel => Units switch
    {
        DistanceUnitsPreference.Miles => "mi",
        DistanceUnitsPreference.NauticalMiles => "nmi",
        _ => "km"
    };

    /// <summary>
    /// The unit label with a leading space, for placing right after a number.
    /// </summary>
    public static string PaddedUnitLabel => " " + UnitLabel;
}
