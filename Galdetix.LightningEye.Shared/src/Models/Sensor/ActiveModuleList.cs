/*
 * Turns a sensor reply that lists module numbers into an array of module enum values, reading each
 * field as an integer and then converting it.
 */
using Galdetix.LightningEye.Shared.Helpers;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class ActiveModuleList : SensorData
{
    public ModulesEnum[] ActiveModules { get; init; } = [];

    public ActiveModuleList()
    {
    }

    public ActiveModuleList(string[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Each element is read by its position and labelled Module0, Module1 and so on for the
        // helper; the value from Select is not used.
        ActiveModules = data
            .Select((value, index) => SensorDataParseHelper.ReadInt(data, index, $"Module{index}"))
            .Select(moduleId => moduleId.ToModulesEnum())
            .ToArray();
    }
}
