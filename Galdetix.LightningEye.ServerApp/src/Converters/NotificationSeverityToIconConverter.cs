using Avalonia;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert a notification severity to its icon
/// </summary>
public class NotificationSeverityToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Unlike the license converters, nothing returns null: Info and every other value,
        // including null, fall back to the information icon, so a notification always gets an icon
        // path.
        return value switch
        {
            NotificationSeverity.Error => $"avares://SharedUI/Assets/Icons/Error.svg",
            NotificationSeverity.Warning => $"avares://SharedUI/Assets/Icons/Warning.svg",
            NotificationSeverity.Info => $"avares://SharedUI/Assets/Icons/Information.svg",
            _ => $"avares://SharedUI/Assets/Icons/Information.svg"
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
