using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Text.RegularExpressions;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// The name of a pre-warning or warning flag, in words, e.g. "Warning Fire Risk".
/// </summary>
public class ActiveFlagsToTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ActiveFlags flag ? Regex.Replace(flag.ToString(), "(?<=[a-z])(?=[A-Z])", " ") : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
