/*
 * Turns a LicenseStatus into a secondary sentence with a sales contact for the two problem states.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the status to an appropriate secondary text label 
/// </summary>
public class LicenseStatusToSecondaryTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        // Active yields null like an unlisted value, so a healthy license has no secondary text;
        // AboutToExpire and Expired differ only in their first clause.
        return value switch
        {
            LicenseStatus.Active => null,
            LicenseStatus.AboutToExpire => "Your license will expire soon. Please contact sales@vendor.example",
            LicenseStatus.Expired => "Your license has expired. Please contact sales@vendor.example",
            _ => null
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
