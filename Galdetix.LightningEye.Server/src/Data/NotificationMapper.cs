/*
 * Maps sensor notifications between the shared model and the stored entity. Start and optional end
 * times are kept as UTC DateTime values in storage and as zero-offset DateTimeOffset values in the
 * model.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data;

public static class NotificationMapper
{
    public static NotificationEntity ToEntity(this Notification model)
    {
        return new()
        {
            Id = model.Id,
            SensorId = model.SensorId,
            Flag = model.Flag,
            StartDateTimeUtc = model.StartDateTime.UtcDateTime,
            EndDateTimeUtc = model.EndDateTime?.UtcDateTime
        };
    }

    public static Notification ToModel(this NotificationEntity entity)
    {
        return new()
        {
            Id = entity.Id,
            SensorId = entity.SensorId,
            Flag = entity.Flag,
            StartDateTime = new(DateTime.SpecifyKind(entity.StartDateTimeUtc, DateTimeKind.Utc)),
            EndDateTime = entity.EndDateTimeUtc == null
                ? null
                : new DateTimeOffset(DateTime.SpecifyKind(entity.EndDateTimeUtc.Value, DateTimeKind.Utc))
        };
    }
}
