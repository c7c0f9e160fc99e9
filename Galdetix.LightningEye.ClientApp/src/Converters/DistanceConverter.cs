using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Helpers;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// A distance in kilometres, shown in the user's unit, e.g. "12.5 km".
/// </summary>
public class DistanceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? "-" : $"{UnitsHelper.ToDisplay(System.Convert.ToDouble(value, CultureInfo.InvariantCulture)):0.#}{UnitsHelper.PaddedUnitLabel}";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
