/*
 * Converts between the stored broadcast entity and the shared Broadcast model in both directions.
 * Reading back also builds the related flashes from whatever flash entities are loaded on the
 * entity. Writing back copies only the scalar fields and sets no flashes, so the caller has to
 * link flash entities on its own.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Mappers;

public static class BroadcastMapper
{
    public static Broadcast ToModel(this BroadcastEntity entity)
    {
        // Sorts the flashes by ascending UTC time, so the array is chronological whatever order
        // they were loaded in.
        var flashes = entity.Flashes
            .OrderBy(f => f.DateTimeUtc)
            .Select(f => f.ToModel())
            .ToArray();

        return new()
        {
            Type = HeaderType.Broadcast,
            RawData = entity.RawData,
            SensorId = entity.SensorId,

            CurrentSensorDateTime = new(DateTime.SpecifyKind(entity.CurrentSensorDateTimeUtc, DateTimeKind.Utc)),
            AlertLevel = entity.AlertLevel,
            ActiveFlags = entity.ActiveFlags,
            SystemLevelStatusFlags = entity.SystemLevelStatusFlags,
            RelayStatusFlags = entity.RelayStatusFlags,
            EFieldData = entity.EFieldData,
            FlashCount = entity.FlashCount,
            FlashIndex = entity.FlashIndex,

            Flashes = flashes
        };
    }
    
    public static BroadcastEntity ToEntity(this Broadcast model)
    {
        var entity = new BroadcastEntity
        {
            SensorId = model.SensorId,
            CurrentSensorDateTimeUtc = model.CurrentSensorDateTime.UtcDateTime,
            AlertLevel = model.AlertLevel,
            ActiveFlags = model.ActiveFlags,
            SystemLevelStatusFlags = model.SystemLevelStatusFlags,
            RelayStatusFlags = model.RelayStatusFlags,
            EFieldData = model.EFieldData,
            FlashCount = model.FlashCount,
            FlashIndex = model.FlashIndex,
            RawData = model.RawData,
        };

        return entity;
    }
}
