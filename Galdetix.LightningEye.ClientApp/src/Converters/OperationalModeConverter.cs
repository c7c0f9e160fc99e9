using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Enums;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class OperationalModeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        OperationalMode.FSG => "FSG",
        OperationalMode.MaintenanceMode => "Maintenance",
        OperationalMode.Operational => "Operational",
        _ => string.Empty
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
