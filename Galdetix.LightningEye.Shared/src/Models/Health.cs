namespace Galdetix.LightningEye.Shared.Models;

/// <summary>
/// Health of the server's parts, as the IPC health endpoint returns it.
/// </summary>
public class Health
{
    public SerialReceieverHealth SerialReceiverHealth { get; set; } = new();

    public ServerAPIHealth ServerAPIHealth { get; set; } = new();

    public BrokerMqttHealth BrokerMqttHealth { get; set; } = new();

    public bool IsRunningAsService { get; set; }
}

public class SerialReceieverHealth
{
    public string SerialPort { get; set; } = string.Empty;

    public SerialHealthStatus SerialPortStatus { get; set; }

    public DateTimeOffset? LastDataReceived { get; set; }

    public HealthStatus MqttStatus { get; set; }
}

public class ServerAPIHealth
{
    public HealthStatus ApiStatus { get; set; }

    public HealthStatus MqttStatus { get; set; }
}

public class BrokerMqttHealth
{
    public HealthStatus BrokerStatus { get; set; }

    public int ConnectedClients { get; set; }
}

/// <summary>
/// Status of a connection or service. Healthy and Unhealthy, which the broker reports, are the
/// same states as Connected and Disconnected.
/// </summary>
public enum HealthStatus
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Healthy = Connected,
    Unhealthy = Disconnected
}

/// <summary>
/// Status of the serial port. An open port that receives data is connected; the first three values
/// match HealthStatus, so both enums read a stored status alike.
/// </summary>
public enum SerialHealthStatus
{
    NotConnected = 0,
    Connecting = 1,
    Connected = 2,
    Open = Connected,
    NoBroadcast = 3
}
