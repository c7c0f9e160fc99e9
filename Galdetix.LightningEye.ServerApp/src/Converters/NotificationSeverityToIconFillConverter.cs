/*
 * Turns a NotificationSeverity into the icon fill brush by passing a per-severity key to
 * Helper.GetBrush.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Converters;

/// <summary>
/// Convert a notification severity to its icon fill colour
/// </summary>
public class NotificationSeverityToIconFillConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null or an unlisted severity takes the Info brush, so the fill matches the information
        // icon that NotificationSeverityToIconConverter picks for the same input.
        return value switch
        {
            NotificationSeverity.Error => Helper.GetBrush("ServerAppActiveNotificationIconError"),
            NotificationSeverity.Warning => Helper.GetBrush("ServerAppActiveNotificationIconWarning"),
            NotificationSeverity.Info => Helper.GetBrush("ServerAppActiveNotificationIconInfo"),
            _ => Helper.GetBrush("ServerAppActiveNotificationIconInfo")
        };
    }

    /// <summary>
    /// Bindings must be one way; ConvertBack throws NotSupportedException.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
