using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Linq;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.ClientApp.Converters;

/// <summary>
/// The user's first role, e.g. "ADMIN".
/// </summary>
public class FirstRoleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is AppUser user ? user.Roles?.FirstOrDefault() ?? string.Empty : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
