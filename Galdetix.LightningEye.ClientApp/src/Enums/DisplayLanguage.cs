/*
 * Defines the ten selectable display languages; members take implicit values 0 to 9 in declaration
 * order, so inserting or reordering members changes their numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

/// <summary>
/// Display names are localisation keys for the language picker.
/// </summary>
public enum DisplayLanguage
{
    /// <summary>
    /// The plain English member is keyed as UK English, distinct from EnglishUs below.
    /// </summary>
    [Display(Name = "english_uk")]
    English,

    [Display(Name = "english_us")]
    EnglishUs,

    [Display(Name = "french")]
    French,

    [Display(Name = "spanish")]
    Spanish,

    [Display(Name = "german")]
    German,

    [Display(Name = "italian")]
    Italian,

    [Display(Name = "chinese")]
    Chinese,

    [Display(Name = "romanian")]
    Romanian,

    [Display(Name = "japanese")]
    Japanese,

    [Display(Name = "polish")]
    Polish,
}
