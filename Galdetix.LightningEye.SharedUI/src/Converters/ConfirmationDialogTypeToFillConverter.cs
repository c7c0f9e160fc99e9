/*
 * Maps a confirmation dialog type to the brush for its icon, read from the application resources
 * by a fixed key per type; converting back throws.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Galdetix.LightningEye.SharedUI.Enums;

namespace Galdetix.LightningEye.SharedUI.Converters;

public class ConfirmationDialogTypeToFillConverter : IValueConverter
{
    public static readonly ConfirmationDialogTypeToFillConverter Instance = new();

    public object? Convert(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        if (value is not ConfirmationDialogType type)
        {
            return null;
        }

        // Info and any undefined value get no brush, while each of the other four types has its
        // own resource key.
        return type switch
        {
            ConfirmationDialogType.Success => GetBrush("ConfirmationDialogIconSuccess"),
            ConfirmationDialogType.Error => GetBrush("ConfirmationDialogIconError"),
            ConfirmationDialogType.Logout => GetBrush("ConfirmationDialogIconLogout"),
            ConfirmationDialogType.Info => null,
            ConfirmationDialogType.Warning => GetBrush("ConfirmationDialogIconWarning"),
            _ => null
        };
    }

    public object ConvertBack(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        throw new NotImplementedException();
    }

    private static SolidColorBrush? GetBrush(string key)
    {
        // Uses the application's theme rather than that of the control showing the dialog, and
        // falls back to Light when there is no application object.
        ThemeVariant theme = Application.Current?.ActualThemeVariant ?? ThemeVariant.Light;
        if (Application.Current?.Resources.TryGetResource(key, theme, out object? resource) == true)
        {
            // A resource that is not a SolidColorBrush gives null.
            return resource as SolidColorBrush;
        }

        return null;
    }
}
