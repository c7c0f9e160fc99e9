/*
 * Returns true when a bound enum value equals the converter parameter, given either as a string
 * the enum type can parse or as an enum of the same type.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.SharedUI.Converters;

public class EnumEqualsConverter : IValueConverter
{
    public static readonly EnumEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Enum enumVal)
        {
            return false;
        }

        // Example: value AlertLevel.Warning with parameter "Warning" parses to the same member and
        // gives true. An unparsable string or an enum of another type gives null, and so false.
        Enum? comparedVal = parameter switch
        {
            string s when Enum.TryParse(enumVal.GetType(), s, out object? obj) => (Enum)obj,
            Enum val when val.GetType() == enumVal.GetType() => val,
            _ => null
        };

        return comparedVal is not null && enumVal.Equals(comparedVal);
    }


    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        AvaloniaProperty.UnsetValue;
}
