/*
 * Holds a snapshot of sensor location and calibration settings and turns it into a JSON array of
 * sensor commands. FromViewModel copies values from a settings source. ToCommand compares them
 * with an optional earlier snapshot and emits commands only for location, site correction factor
 * or direction finder offset: those that differ, or all three when no snapshot is given.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Snapshot of sensor settings properties, committable to a sensor.
/// </summary>
public class SensorSettingsData
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTimeOffset? SensorDateTime { get; set; }
    public double ActualDistance { get; set; }
    public double ReportedDistance { get; set; }
    public double SiteCorrectionFactor { get; set; }
    public ModulesEnum[] ActiveModules { get; set; } = [];
    public int DirectionFinderOffset { get; set; }
    public bool IsDirectionFinderConnected { get; set; }

    /// <summary>
    /// Creates a SensorSettingsData from the given view model.
    /// </summary>
    public static SensorSettingsData FromViewModel(ISensorSettingsSource source)
    {
        if( source is null ) throw new ArgumentNullException(nameof(source));

        // ActiveModules and IsDirectionFinderConnected are not filled here, so they keep their
        // defaults of an empty array and false.
        return new SensorSettingsData
        {
            Latitude = source.Latitude,
            Longitude = source.Longitude,
            SensorDateTime = source.SensorDateTime,
            ActualDistance = source.ActualDistance,
            ReportedDistance = source.ReportedDistance,
            SiteCorrectionFactor = source.SiteCorrectionFactor,
            DirectionFinderOffset = source.DirectionFinderOffset
        };
    }

    /// <summary>
    /// Generates a JSON array of SensorCommand for sending to the sensor.
    /// When <paramref name="originalData"/> is provided, only returns commands for values that differ.
    /// </summary>
    public string ToCommand(SensorSettingsData originalData = null)
    {
        var commands = new List<SensorCommand>();
        var isNew = originalData is null;

        // Latitude and longitude are sent as one pair; a difference above 0.000001 in either
        // resends both, so a move from 51.5 to 51.5000005 sends nothing.
        if (isNew || Math.Abs(Latitude - originalData.Latitude) > 0.000001 || Math.Abs(Longitude - originalData.Longitude) > 0.000001)
        {
            commands.Add(SensorCommand.From(CommandType.Sensor_SetLocation, Latitude, Longitude));
        }

        // The 0.0001 tolerance keeps small floating-point drift from triggering a command.
        if (isNew || Math.Abs(SiteCorrectionFactor - originalData.SiteCorrectionFactor) > 0.0001)
        {
            commands.Add(SensorCommand.From(CommandType.Sensor_SetSiteCorrectionFactor, SiteCorrectionFactor));
        }

        if (isNew || DirectionFinderOffset != originalData.DirectionFinderOffset)
        {
            commands.Add(SensorCommand.From(CommandType.Sensor_SetDirFinderOffset, DirectionFinderOffset));
        }

        // If no value differs, the result is an empty JSON array.
        return JsonSerializer.Serialize(commands);
    }
}
