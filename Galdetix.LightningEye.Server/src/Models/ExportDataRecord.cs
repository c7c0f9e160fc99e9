using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// One line of a data export: a broadcast's readings, the sensor's location when its configuration
/// is known, and the broadcast's flashes.
/// </summary>
public record ExportDataRecord(
    string? SensorId,
    DateTimeOffset DateTime,
    AlertLevel AlertLevel,
    ActiveFlags ActiveFlags,
    SystemLevelStatusFlags SystemLevelStatusFlags,
    RelayStatusFlags RelayStatusFlags,
    int EFieldData,
    double? Latitude,
    double? Longitude,
    FlashData[] Flashes);
