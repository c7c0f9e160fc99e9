/*
 * Keeps per-user client preferences in a JSON file under local application data and applies them
 * to the running app: UI culture, Avalonia theme variant and, on Windows only, an entry in the
 * current user's startup Run key. The constructor loads the file once into memory and then
 * reapplies only the startup setting. Saving replaces the in-memory copy, writes the file and then
 * applies language, theme and startup in that order. Failures in loading, in the startup registry
 * step and in window activation are logged and absorbed. A failed save is rethrown.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;

namespace Galdetix.LightningEye.ClientApp.Services;

public class SystemSettingsService : ISystemSettingsService
{
    private static readonly string UserSettingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Galdetix", "Lightning Eye", "Client", "usersettings.json");

    /// <summary>
    /// Enums are written as their names rather than numbers, so the file stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Languages missing from this map fall back to English both when applying a language and when
    /// detecting one.
    /// </summary>
    private static readonly Dictionary<DisplayLanguage, string> CultureMap = new()
    {
        { DisplayLanguage.English, "en" },
        { DisplayLanguage.German, "de" },
        { DisplayLanguage.Spanish, "es" },
        { DisplayLanguage.French, "fr" },
        { DisplayLanguage.Italian, "it" },
        { DisplayLanguage.Chinese, "zh" },
        { DisplayLanguage.Romanian, "ro" },
        { DisplayLanguage.Japanese, "ja" },
        { DisplayLanguage.Polish, "pl" },
    };

    private readonly ILogger<SystemSettingsService> _logger;
    /// <summary>
    /// Starts as default settings, so a missing or unreadable file leaves the defaults in place.
    /// </summary>
    private UserSettingsData _userSettings = new();

    public AppThemePreference CurrentTheme { get; private set; } = AppThemePreference.Light;
    public DisplayLanguage CurrentLanguage { get; private set; }
    public event EventHandler? ThemeChanged;

    public SystemSettingsService(ILogger<SystemSettingsService> logger)
    {
        _logger = logger;
        // The settings must be loaded first, because the startup step reads the loaded value.
        LoadUserSettings();
        ApplyStartOnStartup(_userSettings.StartOnStartup);
    }

    private void LoadUserSettings()
    {
        try
        {
            if (File.Exists(UserSettingsFilePath))
            {
                var json = File.ReadAllText(UserSettingsFilePath);
                // A file holding the JSON literal null also yields defaults instead of a null
                // field.
                _userSettings = JsonSerializer.Deserialize<UserSettingsData>(json, JsonOptions) ?? new UserSettingsData();
                _logger.LogDebug("User Settings loaded from {Path}", UserSettingsFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load user settings from {Path}; using defaults.", UserSettingsFilePath);
            _userSettings = new UserSettingsData();
        }
    }

    public UserSettingsData GetUserSettings()
    {
        _logger.LogDebug("Getting User Settings");
        // Returns the live instance, not a copy, so changes made by callers show up here without a
        // save.
        return _userSettings;
    }

    public async Task SaveSystemSettingsAsync(UserSettingsData settings)
    {
        _logger.LogDebug("Saving System Settings");
        // The in-memory settings are replaced before the write, so after a failed write
        // GetUserSettings returns the new values even though the file still holds the old ones.
        _userSettings = settings;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsFilePath)!);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            await File.WriteAllTextAsync(UserSettingsFilePath, json);
            _logger.LogInformation("User Settings saved to {Path}", UserSettingsFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save user settings to {Path}", UserSettingsFilePath);
            // Rethrowing skips the apply steps below, so the running app keeps its old language,
            // theme and startup state.
            throw;
        }

        ApplyLanguage(settings.Language);
        ApplyTheme(settings.Theme);
        ApplyStartOnStartup(settings.StartOnStartup);
    }

    /// <summary>
    /// The theme variant is always applied, but ThemeChanged fires only on a real change.
    /// CurrentTheme is updated even when no Application exists yet.
    /// </summary>
    public void ApplyTheme(AppThemePreference theme, global::Avalonia.Application? app = null)
    {
        var changed = CurrentTheme != theme;

        CurrentTheme = theme;
        // Passing an Application lets a caller apply the theme before Application.Current is set.
        var application = app ?? global::Avalonia.Application.Current;
        if (application is not null)
        {
            application.RequestedThemeVariant = theme == AppThemePreference.Dark
                ? ThemeVariant.Dark
                : ThemeVariant.Light;
        }

        if (changed)
            ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyLanguage(DisplayLanguage language)
    {
        CurrentLanguage = language;

        // Falls back to English for any language without a mapping.
        var locale = CultureMap.GetValueOrDefault(language, "en");
        var culture = new CultureInfo(locale);
        Resources.Culture = culture;
        // Only the calling thread's cultures change. Resources.Culture governs lookups through the
        // resource class.
        Thread.CurrentThread.CurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
    }

    public DisplayLanguage DetectSystemLanguage()
    {
        var twoLetterCode = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        foreach (var (lang, locale) in CultureMap)
        {
            // Matches on the two-letter language only, so an installed UI culture of de-AT yields
            // German.
            if (new CultureInfo(locale).TwoLetterISOLanguageName == twoLetterCode)
                return lang;
        }

        return DisplayLanguage.English;
    }

    private const string StartupRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupRegistryValueName = "Galdetix.LightningEye";

    public void ApplyStartOnStartup(ApplicationBehavior behavior)
    {
        // Returns early on non-Windows systems because the Run key is specific to Windows.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.LogDebug("StartOnStartup is only supported on Windows; skipping");
            return;
        }

        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                _logger.LogWarning("Cannot determine executable path for StartOnStartup");
                return;
            }

            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKeyPath, writable: true);
            if (key is null)
            {
                _logger.LogWarning("Cannot open registry key for StartOnStartup");
                return;
            }

            // Any value other than Enabled removes the entry, and a missing entry is not an error.
            if (behavior == ApplicationBehavior.Enabled)
            {
                key.SetValue(StartupRegistryValueName, exePath);
                _logger.LogInformation("Added application to Windows startup");
            }
            else
            {
                key.DeleteValue(StartupRegistryValueName, throwOnMissingValue: false);
                _logger.LogInformation("Removed application from Windows startup");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply StartOnStartup setting");
        }
    }

    public void RequestBringWindowToFront()
    {
        // Only a classic desktop lifetime exposes a MainWindow, so in other lifetimes this does
        // nothing.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;

        var window = lifetime.MainWindow;
        if (window is null)
            return;

        // Activation is posted to the UI thread so that callers on other threads can request it.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                window.Activate();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to bring window to front");
            }
        });
    }
}
