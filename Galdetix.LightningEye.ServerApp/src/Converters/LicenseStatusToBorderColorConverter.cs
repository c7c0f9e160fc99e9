/*
 * Turns a LicenseStatus into the border brush for the license display: Active, AboutToExpire and
 * Expired each pick a separate brush key for Helper.GetBrush, and any other value yields null.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the states border to an appropriate colour
/// </summary>
public class LicenseStatusToBorderColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        return value switch
        {
            LicenseStatus.Active => Helper.GetBrush("LicenseActiveBorder"),
            LicenseStatus.AboutToExpire => Helper.GetBrush("LicenseAboutToExpireBorder"),
            LicenseStatus.Expired => Helper.GetBrush("LicenseExpiredBorder"),
            _ => null
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Bindings must be one way; writing back through this converter throws.
        throw new NotSupportedException();
    }
}
