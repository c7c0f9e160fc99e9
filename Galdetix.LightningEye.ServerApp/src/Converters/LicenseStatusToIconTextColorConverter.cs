/*
 * Turns a LicenseStatus into the foreground brush drawn on the license status icon, choosing one
 * Helper.GetBrush key per state.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the states icon colour to an appropriate color
/// </summary>
public class LicenseStatusToIconTextColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        // Keys follow the pattern License<State>IconColor; a LicenseStatus member without its own
        // arm here returns null, and ConvertBack throws.
        return value switch
        {
            LicenseStatus.Active => Helper.GetBrush("LicenseActiveIconColor"),
            LicenseStatus.AboutToExpire => Helper.GetBrush("LicenseAboutToExpireIconColor"),
            LicenseStatus.Expired => Helper.GetBrush("LicenseExpiredIconColor"),
            _ => null
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
