using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// The icon of a flag: pre-warnings show the caution icon, warnings the warning icon.
/// </summary>
public class ActiveFlagsToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ActiveFlags flag && flag.ToString().StartsWith("PreWarning")
            ? "avares://SharedUI/Assets/Icons/Caution.svg"
            : "avares://SharedUI/Assets/Icons/Warning.svg";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
