using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Shared.Models;

/// <summary>
/// What the client's map needs for one sensor and time window.
/// </summary>
public class MainData
{
    public Broadcast? LatestBroadcast { get; set; }

    public List<FlashData>? Flashes { get; set; }

    public FlashData? LastFlash { get; set; }

    public List<EFieldTrendPoint>? ElectricFieldTrend { get; set; }
}
