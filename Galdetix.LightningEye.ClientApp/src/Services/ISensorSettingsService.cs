/*
 * Reads and saves lightning and sensor settings as data objects, and issues sensor commands such
 * as relay tests, site characterisation and factory reset. It also tracks whether settings have
 * arrived and whether the sensor is available. Changes are announced through ConfigUpdated,
 * CommandOperationUpdated and SensorAvailabilityChanged.
 */
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface ISensorSettingsService
{
    LightningSettingsData GetLightningSettings();

    GeoPosition? GetSensorLocation();

    int GetMaximumRange();

    int GetMinimumRange();

    Task SaveLightningSettingsAsync(LightningSettingsData data);

    SensorSettingsData GetSensorSettings();

    Task SaveSensorSettingsAsync(SensorSettingsData data);

    /// <summary>
    /// Takes the actual and reported distances, the same pair that ISensorSettingsSource exposes
    /// next to SiteCorrectionFactor.
    /// </summary>
    Task CalculateSiteCorrectionFactorAsync(double actualDistance, double reportedDistance);

    Task StartSiteCharacterisationAsync();

    Task ActivateModuleAsync(string licenseKey);

    Task TestRelayAsync(int number);

    Task StartFlashSignalGeneratorAsync();

    Task PauseBtdAsync();

    Task RestoreFactorySettingsAsync();

    Task<SensorCommand[]> GetDiagnosticFileAsync();

    Task ExecuteCommandsFromFileAsync(string filePath);

    event EventHandler ConfigUpdated;
    event EventHandler<ConfigChangeUpdate> CommandOperationUpdated;

    bool HasSettings { get; }

    bool IsLightningEyeModuleActive { get; }

    bool IsSensorAvailable { get; }
    event EventHandler<bool> SensorAvailabilityChanged;

    (AlertLevel AlertLevel, DateTimeOffset Timestamp)? GetLastKnownStatus(string sensorId);

    /// <summary>
    /// Takes availability from a given Broadcast; per-sensor status lookups return a nullable pair
    /// of alert level and timestamp.
    /// </summary>
    void SetInitialAvailability(Broadcast latestBroadcast);
}
