namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Helper class to encapsulate sensor-specific data for display in the left-hand side-bar.
/// </summary>
/// <param name="SensorId">The string identifier for the sensor.</param>
public record SensorNavItem(string SensorId);
