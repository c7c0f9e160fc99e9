/*
 * Plain data holder for a sensor's id, serial number and secret code.
 */
namespace ServerApp.Models;

public class Sensor
{
    public string Id { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string SecretCode { get; set; } = string.Empty;
}
