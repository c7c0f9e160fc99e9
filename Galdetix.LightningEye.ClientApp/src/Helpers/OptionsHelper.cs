using System.Collections.Generic;
using System.Linq;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Models;

namespace Galdetix.LightningEye.ClientApp.Helpers;

/// <summary>
/// The value lists of the lightning settings' combo boxes. Values are what the sensor takes.
/// </summary>
public static class OptionsHelper
{
    /// <summary>
    /// The alert level a feature raises: 0 turns the feature off.
    /// </summary>
    public static List<OptionItem<int>> FeatureWarningLevels =>
    [
        new() { Value = 0, Display = Resources.Server_Disabled },
        new() { Value = 1, Display = Resources.AlertLevel_Caution },
        new() { Value = 2, Display = Resources.AlertLevel_Warning },
        new() { Value = 3, Display = Resources.AlertLevel_Alert }
    ];

    /// <summary>
    /// Flashes per minute that make a storm severe.
    /// </summary>
    public static List<OptionItem<int>> LightningRateOptions =>
        new[] { 5, 10, 15, 20, 25, 30 }.Select(v => new OptionItem<int> { Value = v, Display = $"{v}" }).ToList();

    /// <summary>
    /// Range in kilometres within which a severe storm is reported.
    /// </summary>
    public static List<OptionItem<double>> SevereStormRangeOptions =>
        new[] { 5.0, 10.0, 15.0, 20.0, 25.0, 30.0 }
            .Select(v => new OptionItem<double> { Value = v, Display = $"{UnitsHelper.ToDisplay(v):0.#}{UnitsHelper.PaddedUnitLabel}" })
            .ToList();

    /// <summary>
    /// Seconds a level stays raised after its last trigger.
    /// </summary>
    public static List<OptionItem<int>> PersistenceOptions =>
        new[] { 5, 10, 15, 20, 30 }.Select(m => new OptionItem<int> { Value = m * 60, Display = $"{m} min" }).ToList();

    /// <summary>
    /// Number of triggers needed to raise a level.
    /// </summary>
    public static List<OptionItem<int>> TriggerOptions =>
        Enumerable.Range(1, 5).Select(v => new OptionItem<int> { Value = v, Display = $"{v}" }).ToList();

    /// <summary>
    /// Hour of the day, for the relay inhibit schedule.
    /// </summary>
    public static List<OptionItem<int>> RelayTimeOptions =>
        Enumerable.Range(0, 24).Select(h => new OptionItem<int> { Value = h, Display = $"{h:00}:00" }).ToList();

    /// <summary>
    /// The lowest alert level that closes a relay: 0 leaves it unused.
    /// </summary>
    public static List<OptionItem<int>> RelayTriggerOptions => FeatureWarningLevels;
}
