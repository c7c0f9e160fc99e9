/*
 * Holds the user's local settings as selected option items plus five sound entries, filled from
 * the settings service at construction and registered with the unsaved-changes guard. Change
 * detection serializes the current values and the last loaded or saved snapshot to JSON and
 * compares the two strings, so an edit of any selection or sound raises HasChanges and
 * CanSaveSettings. Saving writes the values and makes them the new baseline. Cancelling reloads
 * the baseline, clears the guard and navigates to the map.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

/// <summary>
/// The user's local settings (display, sound, application), read from and saved to the system
/// settings service. Its three tabs share this view model.
/// </summary>
public partial class UserSettingsViewModel : ViewModelBase, IUserSettingsSource, IHasUnsavedChanges
{
    private readonly ISystemSettingsService _systemSettingsService;
    private readonly IAudioPlaybackService _audioPlaybackService;
    private readonly IAppNavigationService _navigationService;
    private readonly IUnsavedChangesGuardService _guardService;
    /// <summary>
    /// The baseline HasChanges compares against; Load and a completed save replace it.
    /// </summary>
    private UserSettingsData _originalSettings = new();

    public UserSettingsViewModel(ISystemSettingsService systemSettingsService, IAudioPlaybackService audioPlaybackService,
        IAppNavigationService navigationService, IUnsavedChangesGuardService guardService)
    {
        _systemSettingsService = systemSettingsService;
        _audioPlaybackService = audioPlaybackService;
        _navigationService = navigationService;
        _guardService = guardService;

        // Values are loaded before the view model is handed to the guard.
        Load(_systemSettingsService.GetUserSettings());
        _guardService.Register(this);
    }

    /// <summary>
    /// Each list holds one item per enum value, in the enum's order. Load's First lookups depend on
    /// every stored value having an item here.
    /// </summary>
    public List<OptionItem<DisplayLanguage>> FriendlyLanguageNames { get; } = Options<DisplayLanguage>(v => v.ToString());
    /// <summary>
    /// Every value other than the two named formats is shown as DD/MM/YYYY.
    /// </summary>
    public List<OptionItem<DateFormatPreference>> FriendlyDatePatternNames { get; } = Options<DateFormatPreference>(v => v switch
    {
        DateFormatPreference.MmDdYyyy => "MM/DD/YYYY",
        DateFormatPreference.YYYYMMDD => "YYYY/MM/DD",
        _ => "DD/MM/YYYY"
    });
    public List<OptionItem<TimeFormatPreference>> FriendlyTimePatternNames { get; } = Options<TimeFormatPreference>(v => v == TimeFormatPreference.Hours12 ? "12h" : "24h");
    public List<OptionItem<DistanceUnitsPreference>> FriendlyDistanceUnitNames { get; } = Options<DistanceUnitsPreference>(v => v.ToString());
    public List<OptionItem<AppThemePreference>> FriendlyAppThemeNames { get; } = Options<AppThemePreference>(v => v.ToString());
    /// <summary>
    /// The two behavior lists have equal contents but are separate instances, and Load picks each
    /// selection from its own list.
    /// </summary>
    public List<OptionItem<ApplicationBehavior>> JumpToFrontOptions { get; } = Options<ApplicationBehavior>(v => v.ToString());
    public List<OptionItem<ApplicationBehavior>> StartOnStartupOptions { get; } = Options<ApplicationBehavior>(v => v.ToString());
    public List<string> AvailableSounds { get; } = ["Notification1"];

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<DisplayLanguage> _selectedLanguage = null!;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<DateFormatPreference> _selectedDateFormat = null!;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<TimeFormatPreference> _selectedTimeFormat = null!;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<DistanceUnitsPreference> _selectedDistanceUnits = null!;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<AppThemePreference> _selectedTheme = null!;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<ApplicationBehavior> _selectedJumpToFront = null!;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(CanSaveSettings))] private OptionItem<ApplicationBehavior> _selectedStartOnStartup = null!;

    public SystemSound AlertSound { get; } = new();
    public SystemSound WarningSound { get; } = new();
    public SystemSound CautionSound { get; } = new();
    public SystemSound NoAlertSound { get; } = new();
    public SystemSound FlashSound { get; } = new();

    /// <summary>
    /// Compared with the settings last loaded or saved, sounds included.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            var current = UserSettingsData.FromViewModel(this);
            // The flag has no control in this view model, so it is copied from the baseline and
            // never counts as an edit.
            current.IsLanguageUserConfigured = _originalSettings.IsLanguageUserConfigured;
            // Serializing both sides compares every field by value, so a field added to
            // UserSettingsData takes part without further code.
            return System.Text.Json.JsonSerializer.Serialize(current) != System.Text.Json.JsonSerializer.Serialize(_originalSettings);
        }
    }

    public bool CanSaveSettings => HasChanges;

    /// <summary>
    /// Starts the save without waiting, so this call returns before the settings are written.
    /// </summary>
    public void SaveSettings() => _ = SaveSettingsAsync();

    public void CancelSettings() => _ = CancelSettingsAsync();

    /// <summary>
    /// Volumes up to 10 are multiplied by ten: 7 plays at 70 percent and 10 at 100, while 40 stays
    /// 40. PlaySound then clamps the value to 0–100.
    /// </summary>
    [RelayCommand]
    private void TestSound(SystemSound sound)
    {
        // Volumes of the old 1-10 scale are taken as tenths, as the flash service does.
        _audioPlaybackService.PlaySound(sound.Sound, sound.Volume <= 10 ? sound.Volume * 10.0 : sound.Volume);
    }

    private async Task SaveSettingsAsync()
    {
        var settings = UserSettingsData.FromViewModel(this);
        // The language counts as user-configured once it ever has been, or when this save changes
        // it. For example, a baseline of false with English saved as German gives true, which then
        // carries over to later saves.
        settings.IsLanguageUserConfigured = _originalSettings.IsLanguageUserConfigured || settings.Language != _originalSettings.Language;
        await _systemSettingsService.SaveSystemSettingsAsync(settings);
        // The saved data becomes the baseline, and the two notifications refresh bindings now that
        // HasChanges compares equal.
        _originalSettings = settings;
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(CanSaveSettings));
    }

    /// <summary>
    /// Drops the edits and goes back to the map.
    /// </summary>
    private async Task CancelSettingsAsync()
    {
        // Resetting the selections raises change notifications through their setters. The sound
        // resets raise none, because LoadSound detaches the handler while it assigns.
        Load(_originalSettings);
        _guardService.Clear();
        await _navigationService.NavigateAbsoluteAsync<MapViewModel>("MainRegion");
    }

    private void Load(UserSettingsData settings)
    {
        _originalSettings = settings;
        // First throws when a stored value has no matching option item.
        SelectedLanguage = FriendlyLanguageNames.First(o => o.Value == settings.Language);
        SelectedDateFormat = FriendlyDatePatternNames.First(o => o.Value == settings.DateFormat);
        SelectedTimeFormat = FriendlyTimePatternNames.First(o => o.Value == settings.TimeFormat);
        SelectedDistanceUnits = FriendlyDistanceUnitNames.First(o => o.Value == settings.DistanceUnits);
        SelectedTheme = FriendlyAppThemeNames.First(o => o.Value == settings.Theme);
        SelectedJumpToFront = JumpToFrontOptions.First(o => o.Value == settings.JumpToFront);
        SelectedStartOnStartup = StartOnStartupOptions.First(o => o.Value == settings.StartOnStartup);
        LoadSound(AlertSound, settings.AlertSoundName, settings.AlertSoundVolume, settings.AlertSoundIsActive);
        LoadSound(WarningSound, settings.WarningSoundName, settings.WarningSoundVolume, settings.WarningSoundIsActive);
        LoadSound(CautionSound, settings.CautionSoundName, settings.CautionSoundVolume, settings.CautionSoundIsActive);
        LoadSound(NoAlertSound, settings.NoAlertSoundName, settings.NoAlertSoundVolume, settings.NoAlertSoundIsActive);
        LoadSound(FlashSound, settings.FlashSoundName, settings.FlashSoundVolume, settings.FlashSoundIsActive);
    }

    private void LoadSound(SystemSound sound, string name, double volume, bool isActive)
    {
        // Detaching first keeps the handler attached only once when Load runs again, and keeps the
        // three assignments below from raising HasChanges during loading.
        sound.PropertyChanged -= OnSoundChanged;
        sound.Sound = name;
        sound.Volume = volume;
        sound.IsActive = isActive;
        sound.PropertyChanged += OnSoundChanged;
    }

    private void OnSoundChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(CanSaveSettings));
    }

    /// <summary>
    /// Pairs each value from Enum.GetValues with the text the given function returns for it.
    /// </summary>
    private static List<OptionItem<T>> Options<T>(Func<T, string> display) where T : struct, Enum =>
        Enum.GetValues<T>().Select(v => new OptionItem<T> { Value = v, Display = display(v) }).ToList();
}
