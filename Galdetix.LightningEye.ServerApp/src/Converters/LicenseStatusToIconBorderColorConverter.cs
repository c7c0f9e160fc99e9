/*
 * Turns a LicenseStatus into the brush for the border around the license status icon, passing a
 * per-state key to Helper.GetBrush.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the states icon border to an appropriate colour
/// </summary>
public class LicenseStatusToIconBorderColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        // Only the three listed states match; an enum value outside them returns null to the
        // binding.
        return value switch
        {
            LicenseStatus.Active => Helper.GetBrush("LicenseActiveIconBorder"),
            LicenseStatus.AboutToExpire => Helper.GetBrush("LicenseAboutToExpireIconBorder"),
            LicenseStatus.Expired => Helper.GetBrush("LicenseExpiredIconBorder"),
            _ => null
        };
    }

    /// <summary>
    /// There is no reverse mapping, so a two-way binding through this converter throws
    /// NotSupportedException.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
