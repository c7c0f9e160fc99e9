using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class TimeframeFilterToDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        TimeframeFilter.Last24Hours => Resources.Map_Last24Hrs,
        TimeframeFilter.Last12Hours => Resources.Map_Last12Hrs,
        TimeframeFilter.Last6Hours => Resources.Map_Last6Hrs,
        TimeframeFilter.Last2Hours => Resources.Map_Last2Hrs,
        TimeframeFilter.LastHour => Resources.Map_LastHour,
        TimeframeFilter.Last30Minutes => Resources.Map_Last30Mins,
        _ => string.Empty
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
