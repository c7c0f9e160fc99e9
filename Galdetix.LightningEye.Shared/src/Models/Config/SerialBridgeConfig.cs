/*
 * Settings for one serial bridge: the port's line parameters, its timeouts, its slot timing and
 * its own MQTT credentials. Apart from Enabled and MqttAuth, every member is nullable, so a value
 * left out of configuration stays null and can be told apart from an explicit zero or false.
 * Enabled defaults to false.
 */
namespace Galdetix.LightningEye.Shared.Models.Config;

public class SerialBridgeConfig
{
    public bool Enabled { get;  set; }
    public string? PortName { get;  set; }
    public long? BroadcastTimeout { get;  set; }
    public int? BaudRate { get;  set; }
    public string? Parity { get;  set; }
    public int? DataBits { get;  set; }
    public string? StopBits { get;  set; }
    public string? Handshake { get;  set; }
    public int? DefaultWriteTimeout { get;  set; }
    public int? ReadTimeout { get;  set; }

    public int? SlotDurationMs { get; set; }
    public int? SlotBuffer { get; set; }
    public int? DelayBufferMs { get; set; }
    public int[]? Slots { get; set; }
    public int? SendTimeoutMs { get; set; }
    public int? ResponseTimeoutMs { get; set; }

    public bool? WakeSilentSensor { get; set; }
    // Null or true raises DTR and RTS on open; false for a pseudo-terminal, which cannot set them.
    public bool? DtrRtsEnable { get; set; }

    public MqttAuthConfig MqttAuth { get; set; } = new();
}
