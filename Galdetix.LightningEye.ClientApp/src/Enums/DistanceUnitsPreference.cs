/*
 * Distance unit choices with Display name keys; an unset field of this type reads as Km, the zero
 * member.
 */
using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

public enum DistanceUnitsPreference
{
    [Display(Name = "distance_units_preference_kilometres")]
    Km,

    [Display(Name = "distance_units_preference_miles")]
    Miles,

    [Display(Name = "distance_units_preference_nautical_miles")]
    NauticalMiles
}
