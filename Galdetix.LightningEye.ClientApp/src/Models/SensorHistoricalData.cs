using System.Collections.Generic;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Represents a collection of sensor data points, flashes.
/// </summary>
/// <param name="Flashes">The collection of lightning history data points.</param>
/// <param name="EFieldPoints">A snapshot of recent e-field readings for UI visualization.</param>
/// <param name="LastFlash">The latest lightning flash data.</param>
public record SensorHistoricalData(IReadOnlyList<FlashData> Flashes, IReadOnlyList<EFieldPoint> EFieldPoints, FlashData LastFlash);
