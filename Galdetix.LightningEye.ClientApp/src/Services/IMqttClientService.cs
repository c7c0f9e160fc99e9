/*
 * MQTT client contract. It connects for a username and reports an MqttConnectionResult, tracks the
 * known sensor IDs and the selected one, and subscribes and publishes by topic. It raises events
 * for connection progress, broadcasts, received configuration and command updates.
 */
using MQTTnet;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface IMqttClientService
{
    MqttConnectionState ConnectionState { get; }
    string CurrentSensorId { get; }
    IReadOnlyList<string> SensorIds { get; }

    event EventHandler<MqttConnectionProgressEventArgs> ConnectionProgressReported;
    event EventHandler<Broadcast> BroadcastReceived;
    event EventHandler<MqttClientConnectedEventArgs> Connected;
    event EventHandler<SensorSettings> ConfigRecived;
    event EventHandler<ConfigChangeUpdate> CommandOperationUpdated;
    event EventHandler SensorIdsChanged;
    event EventHandler CurrentSensorIdChanged;

    void SetCurrentSensorId(string sensorId);

    Task<MqttConnectionResult> ConnectAsync(string username);

    Task<MqttConnectionResult> ConnectAndSubscribeDiscoveryAsync(string username);

    Task<bool> SubscribeAsync(string topic);

    /// <summary>
    /// Returns the MQTTnet publish result, where SubscribeAsync returns only a bool.
    /// </summary>
    Task<MqttClientPublishResult> PublishAsync(string topic, string payload);
}
