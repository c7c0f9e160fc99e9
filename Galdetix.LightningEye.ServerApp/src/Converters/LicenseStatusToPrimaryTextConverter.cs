/*
 * Turns a LicenseStatus into the headline sentence shown for the license: active, expiring soon,
 * or expired.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the status to an appropriate primary text label 
/// </summary>
public class LicenseStatusToPrimaryTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        // The interpolated strings hold no placeholders, so each state gives fixed text; an
        // unlisted status returns null.
        return value switch
        {
            LicenseStatus.Active => $"Your license is active.",
            LicenseStatus.AboutToExpire => $"Your license is expiring soon.",
            LicenseStatus.Expired => $"Your license has expired.",
            _ => null
        };
    }

    /// <summary>
    /// One-way only; ConvertBack throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
