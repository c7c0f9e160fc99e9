/*
 * Describes one module row for the sensor settings page, with a helper that turns module enum
 * values into short labels.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

public class ActiveModule
{
    public int ModuleNumber { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public bool IsActive { get; set; }

    /// <summary>
    /// Three modules get fixed abbreviations; any other value falls back to its enum member name.
    /// </summary>
    public static string GetModuleName(ModulesEnum module) => module switch
    {
        ModulesEnum.TransmitSensor => "TS",
        ModulesEnum.SignalConditioning => "SC",
        ModulesEnum.StateConditioning => "STC",
        _ => module.ToString()
    };
}
