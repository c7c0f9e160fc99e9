using System.Collections.Generic;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Represents the list of modules 'active' on a sensor instance.
/// The data is not really 'measured', it is configured.
/// </summary>
public class ModuleActList : SensorData
{
    /// <summary>
    /// 1-based Numbers of all the modules which are active on the sensor instance.
    /// </summary>
    public List<int> ActiveModuleNumbers { get; init; } = new();
}
