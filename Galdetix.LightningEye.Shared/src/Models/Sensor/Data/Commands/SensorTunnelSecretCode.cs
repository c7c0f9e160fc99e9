/*
 * Holds a tunnel secret code taken from parsed message fields: the first field if it is not blank,
 * otherwise an empty string.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor.Data.Commands;

public class SensorTunnelSecretCode : SensorData
{
    public string TunnelSecretCode { get; init; }

    public SensorTunnelSecretCode()
    {
    }

    public SensorTunnelSecretCode(string[] data)
    {
        TunnelSecretCode = data is { Length: > 0 } && !string.IsNullOrWhiteSpace(data[0])
            ? data[0]
            : string.Empty;
    }
}
