using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

/// <summary>
/// The Display names are localisation keys rather than visible text. Members run from the widest
/// window to the narrowest.
/// </summary>
public enum TimeframeFilter
{
    /// <summary>
    /// Last 24 Hours
    /// </summary>
    [Display(Name = "filter_last_24_hours")]
    Last24Hours,

    /// <summary>
    /// Last 12 Hours
    /// </summary>
    [Display(Name = "filter_last_12_hours")]
    Last12Hours,

    /// <summary>
    /// Last 6 Hours
    /// </summary>
    [Display(Name = "filter_last_6_hours")]
    Last6Hours,

    /// <summary>
    /// Last 2 Hours
    /// </summary>
    [Display(Name = "filter_last_2_hours")]
    Last2Hours,

    /// <summary>
    /// Last Hour
    /// </summary>
    [Display(Name = "filter_last_hour")]
    LastHour,

    /// <summary>
    /// Last 30 Minutes
    /// </summary>
    [Display(Name = "filter_last_30_minutes")]
    Last30Minutes
}
