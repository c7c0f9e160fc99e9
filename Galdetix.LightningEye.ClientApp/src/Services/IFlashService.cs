/*
 * Fetches historical sensor data either by a TimeframeFilter preset or by explicit from/to bounds
 * and a window size. Exports data as a string sequence or writes it straight to a stream, and
 * relays Broadcast events. CurrentTimeframe exposes the preset in effect.
 */
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface IFlashService
{
    TimeframeFilter CurrentTimeframe { get; }

    Task<SensorHistoricalData> GetFlashesByTimeframeAsync(string sensorId, TimeframeFilter timeframe);

    /// <summary>
    /// Every bound is optional and null when omitted.
    /// </summary>
    Task<SensorHistoricalData> LoadHistoricalDataAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null);

    Task<IEnumerable<string>> ExportDataAsync(string sensorId, DateTimeOffset? from, DateTimeOffset? to, bool excludeNonFlashData, CancellationToken ct = default);

    Task ExportAndSaveAsync(ExportDataRequest request, Stream destination, CancellationToken ct = default);

    event EventHandler<Broadcast> BroadcastReceived;
}
