namespace Galdetix.LightningEye.Shared.Models;

/// <summary>
/// Kind of a server notification. The server records the change events and the ServerApp names
/// them by component, so each pair shares one value. The statuses of SerialPortConnected and
/// SerialPortDisconnected are SerialHealthStatus values, all others HealthStatus values.
/// </summary>
public enum ServerNotificationType
{
    SerialPortConnected = 0,

    SerialPortDisconnected = 1,
    SerialPortStatus = SerialPortDisconnected,

    SerialReceiverMqttStatusChanged = 2,
    SerialMqttStatus = SerialReceiverMqttStatusChanged,

    ServerApiMqttStatusChanged = 3,
    ServerMqttStatus = ServerApiMqttStatusChanged,

    MqttBrokerStatusChanged = 4,
    BrokerStatus = MqttBrokerStatusChanged
}
