/*
 * Copies a sensor's flash count and index between the FlashParams model and its stored state
 * entity, field for field.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Mappers;

public static class SensorFlashStateMapper
{
    public static SensorFlashStateEntity ToEntity(this FlashParams model)
    {
        return new()
        {
            SensorId = model.SensorId,
            LastFlashCount = model.CurrentFlashCount,
            LastIndex = model.CurrentFlashIndex
        };
    }

    public static FlashParams ToModel(this SensorFlashStateEntity entity)
    {
        return new()
        {
            SensorId = entity.SensorId,
            CurrentFlashCount = entity.LastFlashCount,
            CurrentFlashIndex = entity.LastIndex
        };
    }
}
