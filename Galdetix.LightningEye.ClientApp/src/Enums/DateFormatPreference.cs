/*
 * Date display orders, each with a Display name key; the zero default value is DdMmYyyy.
 */
using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

public enum DateFormatPreference
{
    [Display(Name = "date_format_preference_ddmmyyyy")]
    DdMmYyyy,

    [Display(Name = "date_format_preference_mmddyyyy")]
    MmDdYyyy,

    [Display(Name = "date_format_preference_yyyymmdd")]
    YYYYMMDD
}
