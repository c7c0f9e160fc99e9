using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Helpers;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// A date in the user's date format.
/// </summary>
public class DateFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        DateTimeOffset dto => DateTimeHelper.FormatDate(dto.LocalDateTime),
        DateTime dt => DateTimeHelper.FormatDate(dt),
        _ => string.Empty
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
