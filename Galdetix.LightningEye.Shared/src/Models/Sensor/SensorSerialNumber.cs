/*
 * Holds a sensor serial number taken from the first reply field.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class SensorSerialNumber : SensorData
{
    public string SerialNumber { get; init; }

    public SensorSerialNumber()
    {
    }

    public SensorSerialNumber(string[] data)
    {
        // Null, empty or blank input gives an empty string rather than null.
        SerialNumber = (data != null && data.Length > 0 && !string.IsNullOrWhiteSpace(data[0]))
            ? data[0]
            : string.Empty;
    }
}
