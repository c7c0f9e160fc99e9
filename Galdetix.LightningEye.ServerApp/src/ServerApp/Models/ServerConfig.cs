/*
 * Groups the serial bridge, server API, MQTT broker and discovery settings; each starts as a
 * default instance, so none is null.
 */
using System.Text.Json.Serialization;
using Galdetix.LightningEye.Shared.Models.Config;

namespace ServerApp.Models;

public class ServerConfig
{
    public SerialBridgeConfig SerialBridge { get; set; } = new();
    public ServerApiConfig ServerApi { get; set; } = new();
    public BrokerMqttConfig BrokerMqtt { get; set; } = new();
    /// <summary>
    /// Pins the JSON key to "Discovery" whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("Discovery")]
    public DiscoveryConfig Discovery { get; set; } = new();
}
