using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class CommandTypeToDisplayTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        SensorCommand command => CommandTypeDisplayNames.GetDisplayName(command),
        CommandType type => CommandTypeDisplayNames.GetDisplayName(type),
        _ => string.Empty
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
