using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Services;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// Visible while connected; the parameter "Invert" shows it while not connected.
/// </summary>
public class ConnectionStateToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is MqttConnectionState.Connected) != (parameter is "Invert");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
