/*
 * Maps flash readings between the shared FlashData model and the stored flash entity, optionally
 * linking the entity to a broadcast id. When writing, it converts the time to UTC once and reuses
 * that value both for the stored time and for a fingerprint built from sensor, time, distance,
 * direction and flags.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Mappers;

public static class FlashMapper
{
    public static FlashEntity ToEntity(
        this FlashData model,
        long? broadcastId = null)
    {
        // Throws before mapping because both the entity's sensor id and the fingerprint depend on
        // it.
        if (model.SensorId == null)
        {
            throw new InvalidOperationException("FlashData.SensorId must be set.");
        }

        var utc = model.DateTime.UtcDateTime;

        return new()
        {
            SensorId = model.SensorId!,

            BroadcastId = broadcastId,

            DateTimeUtc = utc,

            DistanceMeters = model.DistanceMeters,
            DirectionDegrees = model.DirectionDegrees,
            FlashFlags = model.FlashFlags,

            RawData = model.RawData!,

            Fingerprint = FlashFingerprint.Compute(model.SensorId!, utc, model.DistanceMeters,
                model.DirectionDegrees, model.FlashFlags),

            CreatedAtUtc = DateTime.UtcNow
        };
    }

    public static FlashData ToModel(this FlashEntity entity)
    {
        return new()
        {
            SensorId = entity.SensorId,

            DateTime = new(DateTime.SpecifyKind(entity.DateTimeUtc, DateTimeKind.Utc)),

            DistanceMeters = entity.DistanceMeters,
            DirectionDegrees = entity.DirectionDegrees,
            FlashFlags = entity.FlashFlags,

            RawData = entity.RawData ?? string.Empty
        };
    }
}
