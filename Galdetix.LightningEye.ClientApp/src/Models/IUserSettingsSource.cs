/*
 * Read-only user preferences: language, date, time, distance unit and theme as OptionItem
 * selections, two ApplicationBehavior choices (jump to front, start on startup), and a SystemSound
 * for each alert level plus flashes.
 */
using Galdetix.LightningEye.ClientApp.Enums;

namespace Galdetix.LightningEye.ClientApp.Models;

public interface IUserSettingsSource
{
    OptionItem<DisplayLanguage> SelectedLanguage { get; }
    OptionItem<DateFormatPreference> SelectedDateFormat { get; }
    OptionItem<TimeFormatPreference> SelectedTimeFormat { get; }
    OptionItem<DistanceUnitsPreference> SelectedDistanceUnits { get; }
    OptionItem<AppThemePreference> SelectedTheme { get; }
    OptionItem<ApplicationBehavior> SelectedJumpToFront { get; }
    OptionItem<ApplicationBehavior> SelectedStartOnStartup { get; }
    SystemSound AlertSound { get; }
    SystemSound WarningSound { get; }
    SystemSound CautionSound { get; }
    SystemSound NoAlertSound { get; }
    SystemSound FlashSound { get; }
}
