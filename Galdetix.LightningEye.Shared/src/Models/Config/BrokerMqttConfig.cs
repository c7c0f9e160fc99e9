/*
 * MQTT broker settings, disabled by default, with credentials for the server API and for each
 * serial bridge.
 */
namespace Galdetix.LightningEye.Shared.Models.Config;

public class BrokerMqttConfig
{
    public bool Enabled { get; set; } = false;
    public int InternalPort { get; set; } = 0;

    public MqttAuthConfig ServerApiAuth { get; set; } = new();
    public List<MqttAuthConfig> SerialBridgesAuth { get; set; } = [];
}
