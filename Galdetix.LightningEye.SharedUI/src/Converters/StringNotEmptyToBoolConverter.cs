using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.SharedUI.Converters;

/// <summary>
/// Converts a string to a boolean: true if the string is not null or empty, false otherwise.
/// </summary>
public class StringNotEmptyToBoolConverter : IValueConverter
{
    public static readonly StringNotEmptyToBoolConverter Instance = new();

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotImplementedException();

    /// <summary>
    /// Any non-string value, including a number, gives false; whitespace-only text counts as not
    /// empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string str && !string.IsNullOrEmpty(str);
}
