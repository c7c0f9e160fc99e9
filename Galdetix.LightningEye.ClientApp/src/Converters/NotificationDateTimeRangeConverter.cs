using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// When a notification started and, once resolved, when it ended.
/// </summary>
public class NotificationDateTimeRangeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Notification notification)
            return string.Empty;

        var start = DateTimeHelper.FormatDateTime(notification.StartDateTime);
        return notification.EndDateTime is { } end ? $"{start} - {DateTimeHelper.FormatDateTime(end)}" : start;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
