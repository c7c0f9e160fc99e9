using Microsoft.Extensions.Logging;
using ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// Reads the sensors the server knows over IPC and holds the one picked in the app.
/// </summary>
public class SensorService : ISensorService
{
    private readonly ILightningEyeIpcApi _ipcApi;
    private readonly ILogger<SensorService> _logger;

    public SensorService(ILightningEyeIpcApi ipcApi, ILogger<SensorService> logger)
    {
        _ipcApi = ipcApi;
        _logger = logger;
    }

    public event Action<string>? CurrentSensorIdChanged;

    /// <summary>
    /// Null until a sensor is picked.
    /// </summary>
    public string CurrentSensorId { get; private set; } = null!;

    public void SetCurrentSensorId(string sensorId)
    {
        if (CurrentSensorId == sensorId) return;

        CurrentSensorId = sensorId;
        CurrentSensorIdChanged?.Invoke(sensorId);
    }

    public async Task<IEnumerable<string>> GetSensorIdsAsync()
    {
        var response = await _ipcApi.GetSensorIdsAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Failed to get sensors. Status: {response.StatusCode}", response.Error);
        }

        return response.Content ?? [];
    }

    /// <summary>
    /// Null when the server has no identity for the sensor (it answers 204).
    /// </summary>
    public async Task<Sensor> GetSensorAsync(string sensorId)
    {
        var response = await _ipcApi.GetSensorIdentityAsync(sensorId);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Failed to get sensor {sensorId}. Status: {response.StatusCode}", response.Error);
        }

        if (response.Content is null)
        {
            _logger.LogWarning("Sensor {SensorId} has no identity", sensorId);
            return null!;
        }

        return new Sensor
        {
            Id = sensorId,
            SerialNumber = response.Content.SerialNumber,
            SecretCode = response.Content.SecretCode,
        };
    }
}
