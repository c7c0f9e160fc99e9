using Galdetix.LightningEye.ClientApp.Enums;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Data transfer class for user settings configuration.
/// Contains all user preference settings that can be saved and loaded.
/// </summary>
public class UserSettingsData
{
    /// <summary>
    /// Gets or sets the selected display language preference.
    /// </summary>
    public DisplayLanguage Language { get; set; } = DisplayLanguage.English;

    /// <summary>
    /// Gets or sets whether the language setting is user-configured or system-default.
    /// </summary>
    public bool IsLanguageUserConfigured { get; set; }

    /// <summary>
    /// Gets or sets the selected date format preference (DD/MM/YYYY or MM/DD/YYYY).
    /// </summary>
    public DateFormatPreference DateFormat { get; set; } = DateFormatPreference.DdMmYyyy;

    /// <summary>
    /// Gets or sets the selected time format preference (12-hour or 24-hour).
    /// </summary>
    public TimeFormatPreference TimeFormat { get; set; } = TimeFormatPreference.Hours24;

    /// <summary>
    /// Gets or sets the selected distance units preference.
    /// </summary>
    public DistanceUnitsPreference DistanceUnits { get; set; } = DistanceUnitsPreference.Km;

    /// <summary>
    /// Gets or sets the selected application theme preference.
    /// </summary>
    public AppThemePreference Theme { get; set; } = AppThemePreference.Light;

    /// <summary>
    /// Gets or sets whether jump-to-front behavior is enabled.
    /// </summary>
    public ApplicationBehavior JumpToFront { get; set; } = ApplicationBehavior.Enabled;

    /// <summary>
    /// Gets or sets whether start on device startup is enabled.
    /// </summary>
    public ApplicationBehavior StartOnStartup { get; set; } = ApplicationBehavior.Disabled;

    /// <summary>
    /// Gets or sets the selected alert sound name.
    /// </summary>
    public string AlertSoundName { get; set; } = "Notification1";

    /// <summary>
    /// Gets or sets the alert sound volume.
    /// </summary>
    public double AlertSoundVolume { get; set; } = 5;

    /// <summary>
    /// Gets or sets whether the alert sound is active (enabled).
    /// </summary>
    public bool AlertSoundIsActive { get; set; } = true;

    /// <summary>
    /// Gets or sets the selected warning sound name.
    /// </summary>
    public string WarningSoundName { get; set; } = "Notification1";

    /// <summary>
    /// Gets or sets the warning sound volume.
    /// </summary>
    public double WarningSoundVolume { get; set; } = 5;

    /// <summary>
    /// Gets or sets whether the warning sound is active (enabled).
    /// </summary>
    public bool WarningSoundIsActive { get; set; } = true;

    /// <summary>
    /// Gets or sets the selected caution sound name.
    /// </summary>
    public string CautionSoundName { get; set; } = "Notification1";

    /// <summary>
    /// Gets or sets the caution sound volume.
    /// </summary>
    public double CautionSoundVolume { get; set; } = 5;

    /// <summary>
    /// Gets or sets whether the caution sound is active (enabled).
    /// </summary>
    public bool CautionSoundIsActive { get; set; } = true;

    /// <summary>
    /// Gets or sets the selected no alert sound name.
    /// </summary>
    public string NoAlertSoundName { get; set; } = "Notification1";

    /// <summary>
    /// Gets or sets the no alert sound volume.
    /// </summary>
    public double NoAlertSoundVolume { get; set; } = 5;

    /// <summary>
    /// Gets or sets whether the no alert sound is active (enabled).
    /// </summary>
    public bool NoAlertSoundIsActive { get; set; } = true;

    /// <summary>
    /// Gets or sets the selected flash sound name.
    /// </summary>
    public string FlashSoundName { get; set; } = "Notification1";

    /// <summary>
    /// Gets or sets the flash sound volume.
    /// </summary>
    public double FlashSoundVolume { get; set; } = 5;

    /// <summary>
    /// Gets or sets whether the flash sound is active (enabled).
    /// </summary>
    public bool FlashSoundIsActive { get; set; } = true;

    /// <summary>
    /// Creates a UserSettingsData instance from the ViewModel's current state.
    /// </summary>
    /// <param name="source">The source containing user settings values.</param>
    /// <returns>A new UserSettingsData instance populated with current values.</returns>
    /// <exception cref="ArgumentNullException">Thrown when source is null.</exception>
    public static UserSettingsData FromViewModel(IUserSettingsSource source)
    {
        // Fails fast so a missing source is reported before any sound settings are read.
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // Each null Selected* value falls back to the same default as the matching property
        // initializer. Changing a default means changing it in both places.
        // IsLanguageUserConfigured is not assigned here, so the result always carries false for
        // it. The five sound objects are read without any fallback, so the source must supply
        // every one of them.
        return new UserSettingsData
        {
            // Preference settings
            Language = source.SelectedLanguage?.Value ?? DisplayLanguage.English,
            DateFormat = source.SelectedDateFormat?.Value ?? DateFormatPreference.DdMmYyyy,
            TimeFormat = source.SelectedTimeFormat?.Value ?? TimeFormatPreference.Hours24,
            DistanceUnits = source.SelectedDistanceUnits?.Value ?? DistanceUnitsPreference.Km,
            Theme = source.SelectedTheme?.Value ?? AppThemePreference.Light,
            JumpToFront = source.SelectedJumpToFront?.Value ?? ApplicationBehavior.Enabled,
            StartOnStartup = source.SelectedStartOnStartup?.Value ?? ApplicationBehavior.Disabled,

            // Sound settings
            AlertSoundName = source.AlertSound.Sound,
            AlertSoundVolume = source.AlertSound.Volume,
            AlertSoundIsActive = source.AlertSound.IsActive,
            WarningSoundName = source.WarningSound.Sound,
            WarningSoundVolume = source.WarningSound.Volume,
            WarningSoundIsActive = source.WarningSound.IsActive,
            CautionSoundName = source.CautionSound.Sound,
            CautionSoundVolume = source.CautionSound.Volume,
            CautionSoundIsActive = source.CautionSound.IsActive,
            NoAlertSoundName = source.NoAlertSound.Sound,
            NoAlertSoundVolume = source.NoAlertSound.Volume,
            NoAlertSoundIsActive = source.NoAlertSound.IsActive,
            FlashSoundName = source.FlashSound.Sound,
            FlashSoundVolume = source.FlashSound.Volume,
            FlashSoundIsActive = source.FlashSound.IsActive
        };
    }
}
