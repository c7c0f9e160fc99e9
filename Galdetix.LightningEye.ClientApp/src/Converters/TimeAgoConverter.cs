using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// How long ago a time was, e.g. "5 min ago".
/// </summary>
public class TimeAgoConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        DateTimeOffset? time = value switch
        {
            DateTimeOffset dto => dto,
            DateTime dt => new DateTimeOffset(dt),
            _ => null
        };
        if (time is null)
            return string.Empty;

        var elapsed = DateTimeOffset.Now - time.Value;
        if (elapsed.TotalMinutes < 1)
            return "just now";
        if (elapsed.TotalHours < 1)
            return $"{(int)elapsed.TotalMinutes} min ago";
        if (elapsed.TotalDays < 1)
            return $"{(int)elapsed.TotalHours} h ago";
        return $"{(int)elapsed.TotalDays} d ago";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
