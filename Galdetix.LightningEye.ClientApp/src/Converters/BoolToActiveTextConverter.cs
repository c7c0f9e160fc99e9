using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.ClientApp.Assets;

namespace Galdetix.LightningEye.ClientApp.Converters;

public class BoolToActiveTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Resources.Common_Active : Resources.Server_Disabled;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
