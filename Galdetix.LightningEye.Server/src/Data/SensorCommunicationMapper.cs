/*
 * Copies a sensor communication record (id, timestamp, direction and message) between model and
 * entity, field for field.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Data;

public static class SensorCommunicationMapper
{
    public static SensorCommunicationEntity ToEntity(this SensorCommunication model)
    {
        return new()
        {
            Id = model.Id,
            TimestampUtc = model.TimestampUtc,
            Direction = model.Direction,
            Message = model.Message
        };
    }

    public static SensorCommunication ToModel(this SensorCommunicationEntity entity)
    {
        return new()
        {
            Id = entity.Id,
            TimestampUtc = entity.TimestampUtc,
            Direction = entity.Direction,
            Message = entity.Message
        };
    }
}
