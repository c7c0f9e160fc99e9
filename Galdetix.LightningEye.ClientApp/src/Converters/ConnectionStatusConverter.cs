using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class ConnectionStatusConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        MqttConnectionStateToTextConverter.Instance.Convert(value, targetType, parameter, culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
