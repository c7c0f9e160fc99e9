using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class AlertLevelToTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        AlertLevel.Alert => Resources.AlertLevel_Alert,
        AlertLevel.Warning => Resources.AlertLevel_Warning,
        AlertLevel.Caution => Resources.AlertLevel_Caution,
        AlertLevel.Clear => Resources.AlertLevel_Clear,
        _ => string.Empty
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
