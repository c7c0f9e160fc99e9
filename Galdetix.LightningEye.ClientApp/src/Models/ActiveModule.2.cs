/*
 * Maps module enum values to display labels for the client's module list, where each entry also
 * carries a number and an active flag.
 */
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Models;

public class ActiveModule
{
    public string ModuleName { get; set; } = string.Empty;
    public int ModuleNumber { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// Values without a named case fall back to their numeric value, so a value of 12 becomes
    /// "Module 12".
    /// </summary>
    public static string GetModuleName(ModulesEnum module) => module switch
    {
        ModulesEnum.Relay => "Relays",
        ModulesEnum.ExtendedRange => "Extended Range",
        ModulesEnum.ExtendedHeater => "Extended Heater",
        ModulesEnum.LightningEye => "Lightning Eye",
        ModulesEnum.FlashSignalGenerator => "Flash Signal Generator",
        ModulesEnum.TransmitSensor => "TS",
        ModulesEnum.SignalConditioning => "SC",
        ModulesEnum.StateConditioning => "STC",
        _ => $"Module {(int)module}"
    };
}
