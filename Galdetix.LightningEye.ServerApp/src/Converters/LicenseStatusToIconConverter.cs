using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert the states to an appropriate icon
/// </summary>
public class LicenseStatusToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var licenseStatus = (LicenseStatus)value!;

        // Any status outside the three cases returns null, so no icon path is supplied.
        return value switch
        {
            LicenseStatus.Active => "avares://SharedUI/Assets/Icons/Check.svg",
            LicenseStatus.AboutToExpire => "avares://SharedUI/Assets/Icons/Warning.svg",
            LicenseStatus.Expired => "avares://SharedUI/Assets/Icons/AlertSquare.svg",
            _ => null
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
