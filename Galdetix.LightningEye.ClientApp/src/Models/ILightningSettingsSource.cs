/*
 * A read-only view of lightning alert settings: four ranges, each a radius paired with an active
 * alert level, then electric field and severe storm options, persistence and trigger counts per
 * alert level, and relay timing and trigger conditions. Most values are OptionItem selections
 * rather than raw numbers.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

public interface ILightningSettingsSource
{
    int Range1Radius { get; }
    AlertLevel Range1ActiveLevel { get; }
    int Range2Radius { get; }
    AlertLevel Range2ActiveLevel { get; }
    int Range3Radius { get; }
    AlertLevel Range3ActiveLevel { get; }
    int Range4Radius { get; }
    AlertLevel Range4ActiveLevel { get; }
    OptionItem<int> ChargedPrecipitation { get; }
    OptionItem<int> StrongElectricField { get; }
    int ElectricFieldThresholdLevel { get; }
    OptionItem<int> SevereStorm { get; }
    OptionItem<int> SevereStormLightningRate { get; }
    OptionItem<double> SevereStormRange { get; }
    OptionItem<int> AlertPersistence { get; }
    OptionItem<int> AlertTriggersRequired { get; }
    OptionItem<int> WarningPersistence { get; }
    OptionItem<int> WarningTriggersRequired { get; }
    OptionItem<int> CautionPersistence { get; }
    OptionItem<int> CautionTriggersRequired { get; }
    /// <summary>
    /// A plain bool, unlike the relay timing and trigger values that follow, which are OptionItem
    /// selections.
    /// </summary>
    bool InhibitRelays { get; }
    OptionItem<int> RelayStartTime { get; }
    OptionItem<int> RelayEndTime { get; }
    OptionItem<int> Relay1TriggerCondition { get; }
    OptionItem<int> Relay2TriggerCondition { get; }
    OptionItem<int> Relay3TriggerCondition { get; }
}
