/*
 * Turns a LicenseStatus into the background brush of the license status icon; each known state
 * maps to its own key looked up through Helper.GetBrush, and unlisted values produce null.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the states icon background to an appropriate colour
/// </summary>
public class LicenseStatusToIconColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        return value switch
        {
            LicenseStatus.Active => Helper.GetBrush("LicenseActiveIconBg"),
            LicenseStatus.AboutToExpire => Helper.GetBrush("LicenseAboutToExpireIconBg"),
            LicenseStatus.Expired => Helper.GetBrush("LicenseExpiredIconBg"),
            _ => null
        };
    }

    /// <summary>
    /// Reverse conversion is unsupported, so a binding that pushes a value back to the source
    /// throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
