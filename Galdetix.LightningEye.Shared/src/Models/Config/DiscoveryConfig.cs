/*
 * Discovery settings: enabled by default on UDP port 9999 with a five-second interval.
 */
namespace Galdetix.LightningEye.Shared.Models.Config;

public class DiscoveryConfig
{
    public bool Enabled { get; set; } = true;
    public int UdpPort { get; set; } = 9999;
    public int IntervalSeconds { get; set; } = 5;
}
