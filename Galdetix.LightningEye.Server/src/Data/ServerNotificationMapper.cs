/*
 * Maps server status notifications between the shared model and the stored entity. It keeps type,
 * component, previous and current status, details and read flag as they are.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data;

public static class ServerNotificationMapper
{
    public static ServerNotificationEntity ToEntity(this ServerNotification model)
    {
        return new()
        {
            Id = model.Id,
            Type = model.Type,
            Component = model.Component,
            PreviousStatus = model.PreviousStatus,
            CurrentStatus = model.CurrentStatus,
            Details = model.Details,
            CreatedAtUtc = model.CreatedAt.UtcDateTime,
            IsRead = model.IsRead
        };
    }

    public static ServerNotification ToModel(this ServerNotificationEntity entity)
    {
        return new()
        {
            Id = entity.Id,
            Type = entity.Type,
            Component = entity.Component,
            PreviousStatus = entity.PreviousStatus,
            CurrentStatus = entity.CurrentStatus,
            Details = entity.Details,
            CreatedAt = new(DateTime.SpecifyKind(entity.CreatedAtUtc, DateTimeKind.Utc)),
            IsRead = entity.IsRead
        };
    }
}
