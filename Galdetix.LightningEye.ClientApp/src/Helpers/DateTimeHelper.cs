/*
 * Turns the user's date and time format preferences into .NET custom format strings and applies
 * them to DateTime and DateTimeOffset values. Each format property reads the settings again, so a
 * changed preference applies on the next call.
 */
using System;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;
using UXDivers.Navigation.Avalonia.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.ClientApp.Services;

namespace Galdetix.LightningEye.ClientApp.Helpers;

public static class DateTimeHelper
{
    /// <summary>
    /// Resolved on every access. ServiceLocator.Services must be set up with ISystemSettingsService
    /// registered, or GetRequiredService throws.
    /// </summary>
    private static UserSettingsData UserSettings =>
        ServiceLocator.Services.GetRequiredService<ISystemSettingsService>().GetUserSettings();

    public static string LongDateFormat =>
        UserSettings.DateFormat == DateFormatPreference.MmDdYyyy ? "MM/dd/yyyy" : "dd/MM/yyyy";

    public static string ShortDateFormat => UserSettings.DateFormat == DateFormatPreference.MmDdYyyy ? "MM/dd" : "dd/MM";

    public static string TimeFormat => UserSettings.TimeFormat == TimeFormatPreference.Hours12 ? "h:mmtt" : "HH:mm";

    public static string TimeFormatWithSeconds =>
        UserSettings.TimeFormat == TimeFormatPreference.Hours12 ? "h:mm:sstt" : "HH:mm:ss";

    public static string FormatDate(DateTime dt) => dt.ToString(LongDateFormat);

    public static string FormatTime(DateTime dt) => dt.ToString(TimeFormat);

    /// <summary>
    /// The DateTimeOffset overloads convert to the machine's local time before formatting. The
    /// DateTime overloads format the value as given.
    /// </summary>
    public static string FormatTime(DateTimeOffset dt) => dt.LocalDateTime.ToString(TimeFormat);

    public static string FormatTimeWithSeconds(DateTime dt) => dt.ToString(TimeFormatWithSeconds);

    public static string FormatTimeWithSeconds(DateTimeOffset dt) => dt.LocalDateTime.ToString(TimeFormatWithSeconds);

    public static string FormatDateTime(DateTimeOffset dt) => dt.LocalDateTime.ToString($"{ShortDateFormat} - {TimeFormat}");
}
