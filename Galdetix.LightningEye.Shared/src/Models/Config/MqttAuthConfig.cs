/*
 * MQTT client identity and broker endpoint; the strings default to empty, and BrokerPort stays
 * null when it is not set.
 */
namespace Galdetix.LightningEye.Shared.Models.Config;

public class MqttAuthConfig
{
    public string Target { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;

    public string BrokerAddress { get; set; } = string.Empty;
    public int? BrokerPort { get; set; }
}
