/*
 * Maps a confirmation dialog type to the asset path of its icon; converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Galdetix.LightningEye.SharedUI.Enums;

namespace Galdetix.LightningEye.SharedUI.Converters;

public class ConfirmationDialogTypeToIconConverter : IValueConverter
{
    public static readonly ConfirmationDialogTypeToIconConverter Instance = new();
    /// <summary>
    /// Error and Warning share the warning icon, so only three paths are needed.
    /// </summary>
    private const string SuccessPath = "avares://SharedUI/Assets/Icons/Success.svg";
    private const string WarningPath = "avares://SharedUI/Assets/Icons/Warning.svg";
    private const string LogOutPath = "avares://SharedUI/Assets/Icons/LogOut.svg";

    public object? Convert(
        object? value,
        Type? targetType,
        object? parameter,
        CultureInfo? culture)
    {
        // Anything other than a ConfirmationDialogType, including null, yields no path.
        if (value is not ConfirmationDialogType type)
        {
            return null;
        }

        // Info and undefined values return null, which leaves the bound icon without a path.
        return type switch
        {
            ConfirmationDialogType.Success => SuccessPath,
            ConfirmationDialogType.Error => WarningPath,
            ConfirmationDialogType.Logout => LogOutPath,
            ConfirmationDialogType.Info => null,
            ConfirmationDialogType.Warning => WarningPath,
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
}
