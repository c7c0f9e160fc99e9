/*
 * Holds a flat copy of lightning alert settings and turns it into a JSON array of sensor commands.
 * FromViewModel fills an instance from a settings source and converts unset selections to 0.
 * ToCommand then compares this instance, field by field, with an earlier snapshot and emits a
 * command only for what changed, or for everything when no snapshot is given. Whichever commands
 * are emitted follow a fixed order: radius, active levels, display thresholds, severe storm,
 * persistence, trigger counts, relay inhibit, then relay trigger conditions.
 */
using System.Collections.Generic;
using System.Text.Json;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Snapshot of lightning sensor settings properties, committable to a sensor.
/// </summary>
public class LightningSettingsData
{
    /// <summary>
    /// There are four ranges, each with a radius and the alert level it activates; ToCommand sends
    /// the radii together as one command but each level on its own.
    /// </summary>
    public int Range1Radius { get; set; }
    public AlertLevel Range1ActiveLevel { get; set; }
    public int Range2Radius { get; set; }
    public AlertLevel Range2ActiveLevel { get; set; }
    public int Range3Radius { get; set; }
    public AlertLevel Range3ActiveLevel { get; set; }
    public int Range4Radius { get; set; }
    public AlertLevel Range4ActiveLevel { get; set; }
    public int ChargedPrecipitation { get; set; }
    public int StrongElectricField { get; set; }
    public int ElectricFieldThresholdLevel { get; set; }
    public int SevereStorm { get; set; }
    public int SevereStormLightningRate { get; set; }
    /// <summary>
    /// This is the only fractional setting, so ToCommand compares it with a 0.001 tolerance instead
    /// of exact equality.
    /// </summary>
    public double SevereStormRange { get; set; }
    public int AlertPersistence { get; set; }
    public int AlertTriggersRequired { get; set; }
    public int WarningPersistence { get; set; }
    public int WarningTriggersRequired { get; set; }
    public int CautionPersistence { get; set; }
    public int CautionTriggersRequired { get; set; }
    /// <summary>
    /// When this is false, ToCommand sends 0 and 0 in place of RelayStartTime and RelayEndTime, and
    /// only when the flag itself changed or no original is given.
    /// </summary>
    public bool InhibitRelays { get; set; }
    public int RelayStartTime { get; set; }
    public int RelayEndTime { get; set; }
    public int Relay1TriggerCondition { get; set; }
    public int Relay2TriggerCondition { get; set; }
    public int Relay3TriggerCondition { get; set; }

    /// <summary>
    /// Creates a LightningSettingsData from the given view model.
    /// </summary>
    public static LightningSettingsData FromViewModel(ILightningSettingsSource source)
    {
        // A null source throws at once rather than producing a snapshot of defaults.
        if (source is null)
        {
            throw new System.ArgumentNullException(nameof(source));
        }

        // Ranges, active levels, ElectricFieldThresholdLevel and InhibitRelays are copied
        // directly; every other setting is read through ?.Value, so a null selection on the source
        // becomes 0 and ToCommand will then send 0 for it.
        return new LightningSettingsData
        {
            Range1Radius = source.Range1Radius,
            Range1ActiveLevel = source.Range1ActiveLevel,
            Range2Radius = source.Range2Radius,
            Range2ActiveLevel = source.Range2ActiveLevel,
            Range3Radius = source.Range3Radius,
            Range3ActiveLevel = source.Range3ActiveLevel,
            Range4Radius = source.Range4Radius,
            Range4ActiveLevel = source.Range4ActiveLevel,
            ChargedPrecipitation = source.ChargedPrecipitation?.Value ?? 0,
            StrongElectricField = source.StrongElectricField?.Value ?? 0,
            ElectricFieldThresholdLevel = source.ElectricFieldThresholdLevel,
            SevereStorm = source.SevereStorm?.Value ?? 0,
            SevereStormLightningRate = source.SevereStormLightningRate?.Value ?? 0,
            SevereStormRange = source.SevereStormRange?.Value ?? 0,
            AlertPersistence = source.AlertPersistence?.Value ?? 0,
            AlertTriggersRequired = source.AlertTriggersRequired?.Value ?? 0,
            WarningPersistence = source.WarningPersistence?.Value ?? 0,
            WarningTriggersRequired = source.WarningTriggersRequired?.Value ?? 0,
            CautionPersistence = source.CautionPersistence?.Value ?? 0,
            CautionTriggersRequired = source.CautionTriggersRequired?.Value ?? 0,
            InhibitRelays = source.InhibitRelays,
            RelayStartTime = source.RelayStartTime?.Value ?? 0,
            RelayEndTime = source.RelayEndTime?.Value ?? 0,
            Relay1TriggerCondition = source.Relay1TriggerCondition?.Value ?? 0,
            Relay2TriggerCondition = source.Relay2TriggerCondition?.Value ?? 0,
            Relay3TriggerCondition = source.Relay3TriggerCondition?.Value ?? 0
        };
    }

    /// <summary>
    /// Generates a JSON array of SensorCommand for sending to the sensor.
    /// When <paramref name="originalData"/> is provided, only returns commands for values that differ.
    /// </summary>
    public string ToCommand(LightningSettingsData originalData = null)
    {
        var commands = new List<SensorCommand>();
        // A null original means every command is emitted; because each test begins with isNew ||,
        // originalData is never dereferenced when it is null.
        var isNew = originalData is null;

        // Range settings (all 4 radii together).
        if (isNew || Range1Radius != originalData.Range1Radius || Range2Radius != originalData.Range2Radius
            || Range3Radius != originalData.Range3Radius || Range4Radius != originalData.Range4Radius)
        {
            // Changing any one radius resends all four: if only Range2Radius moves from 10 to 15,
            // the command carries Range1Radius, 15, Range3Radius, Range4Radius.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_Radius, Range1Radius, Range2Radius, Range3Radius, Range4Radius));
        }

        if (isNew || Range1ActiveLevel != originalData.Range1ActiveLevel)
        {
            // The second argument is the 1-based range index, followed by the level cast to its
            // integer value.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_ActiveLevel, 1, (int)Range1ActiveLevel));
        }

        if (isNew || Range2ActiveLevel != originalData.Range2ActiveLevel)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_ActiveLevel, 2, (int)Range2ActiveLevel));
        }

        if (isNew || Range3ActiveLevel != originalData.Range3ActiveLevel)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_ActiveLevel, 3, (int)Range3ActiveLevel));
        }

        if (isNew || Range4ActiveLevel != originalData.Range4ActiveLevel)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_ActiveLevel, 4, (int)Range4ActiveLevel));
        }

        // Display thresholds.
        if (isNew || StrongElectricField != originalData.StrongElectricField)
        {
            // The display thresholds share one command type and are told apart by index: 0 for
            // strong electric field, 1 for charged precipitation, 2 for severe storm.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_DisplayThresholds, 0, StrongElectricField));
        }

        if (isNew || ChargedPrecipitation != originalData.ChargedPrecipitation)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_DisplayThresholds, 1, ChargedPrecipitation));
        }

        if (isNew || ElectricFieldThresholdLevel != originalData.ElectricFieldThresholdLevel)
        {
            // Although it sits among the display thresholds, this setting uses its own command
            // type and carries only the level.
            commands.Add(SensorCommand.From(CommandType.Sensor_ElectricFieldTriggerLevel, ElectricFieldThresholdLevel));
        }

        if (isNew || SevereStorm != originalData.SevereStorm)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_DisplayThresholds, 2, SevereStorm));
        }

        // Severe storm (range and lightning rate together).
        if (isNew || System.Math.Abs(SevereStormRange - originalData.SevereStormRange) > 0.001 || SevereStormLightningRate != originalData.SevereStormLightningRate)
        {
            // Range and lightning rate travel together, so a change to either resends both; a
            // range change from 5.0 to 5.0005 falls within the 0.001 tolerance and, with an
            // unchanged rate, sends nothing.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_SevereStorm, SevereStormRange, SevereStormLightningRate));
        }

        // Trigger persistence.
        if (isNew || AlertPersistence != originalData.AlertPersistence)
        {
            // The persistence and trigger-count commands use level index 3 for alert, 2 for
            // warning and 1 for caution.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_Persistence, 3, AlertPersistence));
        }

        if (isNew || WarningPersistence != originalData.WarningPersistence)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_Persistence, 2, WarningPersistence));
        }

        if (isNew || CautionPersistence != originalData.CautionPersistence)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_Persistence, 1, CautionPersistence));
        }

        // Trigger counts required.
        if (isNew || AlertTriggersRequired != originalData.AlertTriggersRequired)
        {
            // This uses the same 3/2/1 level indexing as the persistence commands above.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_TriggerCounts, 3, AlertTriggersRequired));
        }

        if (isNew || WarningTriggersRequired != originalData.WarningTriggersRequired)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_TriggerCounts, 2, WarningTriggersRequired));
        }

        if (isNew || CautionTriggersRequired != originalData.CautionTriggersRequired)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_TriggerCounts, 1, CautionTriggersRequired));
        }

        // Inhibit relays.
        if (isNew || InhibitRelays != originalData.InhibitRelays)
        {
            // A new snapshot or a toggled flag sends the time window when inhibiting and 0, 0 when
            // not; switching the flag off therefore sends 0, 0 even if RelayStartTime still holds
            // a value.
            if (InhibitRelays)
            {
                commands.Add(SensorCommand.From(CommandType.Sensor_SetInhibitRelays, RelayStartTime, RelayEndTime));
            }
            else
            {
                commands.Add(SensorCommand.From(CommandType.Sensor_SetInhibitRelays, 0, 0));
            }
        }
        else if (InhibitRelays)
        {
            // With the flag unchanged and on, only an edited start or end time resends the window;
            // with it unchanged and off, time edits produce no command.
            if (RelayStartTime != originalData.RelayStartTime || RelayEndTime != originalData.RelayEndTime)
            {
                commands.Add(SensorCommand.From(CommandType.Sensor_SetInhibitRelays, RelayStartTime, RelayEndTime));
            }
        }

        // Relay trigger conditions.
        if (isNew || Relay1TriggerCondition != originalData.Relay1TriggerCondition)
        {
            // Each relay is addressed by its 1-based number, followed by its condition value.
            commands.Add(SensorCommand.From(CommandType.LightningSettings_RelayTriggerCondition, 1, Relay1TriggerCondition));
        }

        if (isNew || Relay2TriggerCondition != originalData.Relay2TriggerCondition)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_RelayTriggerCondition, 2, Relay2TriggerCondition));
        }

        if (isNew || Relay3TriggerCondition != originalData.Relay3TriggerCondition)
        {
            commands.Add(SensorCommand.From(CommandType.LightningSettings_RelayTriggerCondition, 3, Relay3TriggerCondition));
        }

        // When nothing differs, the list is empty and serializes as an empty JSON array.
        return JsonSerializer.Serialize(commands);
    }
}
