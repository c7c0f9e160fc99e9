using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Services;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class MqttConnectionStateToTextConverter : IValueConverter
{
    public static readonly MqttConnectionStateToTextConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        MqttConnectionState.Connected => Resources.Connection_Connected,
        MqttConnectionState.Connecting => Resources.Connection_Connecting,
        _ => Resources.Connection_Disconnected
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
