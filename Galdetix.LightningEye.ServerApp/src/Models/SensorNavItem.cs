/*
 * Immutable record carrying one sensor's identifier string, compared by value.
 */
namespace Galdetix.LightningEye.ServerApp.Models;

public record SensorNavItem(string SensorId);
