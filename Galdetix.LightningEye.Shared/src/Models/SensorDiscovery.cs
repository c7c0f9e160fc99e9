/*
 * Carries a set of sensor identifier strings, with no behavior.
 */
namespace Galdetix.LightningEye.Shared.Models;

public class SensorDiscovery
{
    public string[] SensorIds { get; set; }
}
