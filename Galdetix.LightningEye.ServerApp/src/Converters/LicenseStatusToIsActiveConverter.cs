/*
 * Reduces a LicenseStatus to an is-Active flag and shapes the result by the ConverterParameter.
 */
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the status to whether the license is active
/// </summary>
public class LicenseStatusToIsActiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any non-LicenseStatus value counts as not active, with no exception.
        var active = value is LicenseStatus and LicenseStatus.Active;

        // Parameter text matches case-sensitively: "RowSpan" returns int 2 when active else 1
        // (Expired gives 1), "Invert" negates the flag, and anything else, including no parameter,
        // returns the plain bool.
        return parameter?.ToString() switch
        {
            "RowSpan"  => active ? 2 : 1,
            "Invert"   => !active,
            _          => active
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
