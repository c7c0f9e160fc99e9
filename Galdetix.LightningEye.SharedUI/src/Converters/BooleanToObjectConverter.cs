/*
 * Binding converter that returns TrueValue when the bound value is the boolean true and FalseValue
 * for anything else, including null and non-boolean values; converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.SharedUI.Converters;

public class BooleanToObjectConverter<T> : IValueConverter
{
    public T? TrueValue { get; set; }
    public T? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? TrueValue : FalseValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
