using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

/// <summary>
/// Display names are localisation keys for the language picker.
/// </summary>
public enum DisplayLanguage
{
    [Display(Name = "english_uk")]
    EnglishUk,

    [Display(Name = "english_us")]
    EnglishUs,

    [Display(Name = "french")]
    French,

    [Display(Name = "spanish")]
    Spanish,
}
