using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Enums;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// Checks the radio button whose parameter names the current filter; checking one selects it.
/// </summary>
public class TimeframeFilterConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeframeFilter filter && parameter is string name && Enum.TryParse<TimeframeFilter>(name, out var target) && filter == target;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true && parameter is string name && Enum.TryParse<TimeframeFilter>(name, out var target) ? target : BindingOperations.DoNothing;
}
