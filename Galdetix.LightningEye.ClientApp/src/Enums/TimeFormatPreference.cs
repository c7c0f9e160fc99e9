/*
 * Clock format choices, with 24-hour first so it is the zero default.
 */
using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

public enum TimeFormatPreference
{
    [Display(Name = "time_format_preference_hours")]
    Hours24,

    [Display(Name = "time_format_preference_12_hours")]
    Hours12
}
