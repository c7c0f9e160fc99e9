/*
 * Pairs a SysConfig with an ActiveModuleList; the two-argument constructor throws
 * ArgumentNullException if either one is null.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class SensorSettings : SensorData
{
    /// <summary>
    /// Takes the id from SysConfig, then from ActiveModuleList, and falls back to an empty string.
    /// </summary>
    public string SensorId => SysConfig?.SensorId ?? ActiveModuleList?.SensorId ?? string.Empty;
    
    public SysConfig? SysConfig { get; set; }

    public ActiveModuleList? ActiveModuleList { get; set; }

    public SensorSettings() { }

    public SensorSettings(SysConfig sysConfig, ActiveModuleList moduleActList)
    {
        SysConfig = sysConfig ?? throw new ArgumentNullException(nameof(sysConfig));
        ActiveModuleList = moduleActList ?? throw new ArgumentNullException(nameof(moduleActList));
    }
}
