namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Provides access to the set of sensors that have been seen and registered by the system.
/// </summary>
public interface IAvailableSensorService
{
  /// <summary>
  /// Gets all registered sensor identifiers.
  /// </summary>
  IEnumerable<string> Sensors { get; }

  /// <summary>
  /// Registers a new sensor with the given identifier.
  /// Duplicate identifiers are silently ignored.
  /// </summary>
  /// <param name="sensorId">Unique identifier of the sensor to register (e.g. IMEI).</param>
  void AddSensor(string sensorId);
}
