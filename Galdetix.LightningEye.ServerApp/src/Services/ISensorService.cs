/*
 * Keeps a current sensor id, set explicitly and announced via an event, and lists sensor ids or
 * loads one sensor by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface ISensorService
{
    event Action<string>? CurrentSensorIdChanged;
    string CurrentSensorId { get; }
    void SetCurrentSensorId(string sensorId);
    Task<IEnumerable<string>> GetSensorIdsAsync();
    Task<Sensor> GetSensorAsync(string sensorId);
}
