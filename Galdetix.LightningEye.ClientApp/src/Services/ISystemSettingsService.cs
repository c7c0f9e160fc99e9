/*
 * Reads and saves user settings, and applies theme, language, startup behaviour and window raising
 * to the running app. ThemeChanged signals theme switches, while CurrentTheme and CurrentLanguage
 * expose what is active.
 */
using Avalonia;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;
using System;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface ISystemSettingsService
{
    event EventHandler ThemeChanged;

    AppThemePreference CurrentTheme { get; }
    DisplayLanguage CurrentLanguage { get; }

    UserSettingsData GetUserSettings();

    Task SaveSystemSettingsAsync(UserSettingsData settings);

    /// <summary>
    /// app is an optional Avalonia Application that is null when omitted.
    /// </summary>
    void ApplyTheme(AppThemePreference theme, Application app = null);

    void ApplyLanguage(DisplayLanguage language);

    DisplayLanguage DetectSystemLanguage();

    void ApplyStartOnStartup(ApplicationBehavior behavior);

    void RequestBringWindowToFront();
}
