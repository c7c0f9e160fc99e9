/*
 * Theme choices, each tagged with a Display name key; default(AppThemePreference) is System.
 */
using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

public enum AppThemePreference
{
    [Display(Name = "theme_system")]
    System,

    [Display(Name = "theme_light")]
    Light,

    [Display(Name = "theme_dark")]
    Dark
}
