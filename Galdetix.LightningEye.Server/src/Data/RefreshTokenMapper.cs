/*
 * Maps refresh tokens between the server model and the stored entity. It carries the token hash,
 * user id, revocation flag and replacing token id across unchanged.
 */
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Data;

public static class RefreshTokenMapper
{
    public static RefreshToken ToModel(this RefreshTokenEntity entity)
    {
        return new()
        {
            Id = entity.Id,
            TokenHash = entity.TokenHash,
            CreatedAt = new(DateTime.SpecifyKind(entity.CreatedAtUtc, DateTimeKind.Utc)),
            ExpiresAt = new(DateTime.SpecifyKind(entity.ExpiresAtUtc, DateTimeKind.Utc)),
            IsRevoked = entity.IsRevoked,
            UserId = entity.UserId,
            ReplacedByTokenId = entity.ReplacedByTokenId
        };
    }

    public static RefreshTokenEntity ToEntity(this RefreshToken model)
    {
        return new()
        {
            Id = model.Id,
            TokenHash = model.TokenHash,
            CreatedAtUtc = model.CreatedAt.UtcDateTime,
            ExpiresAtUtc = model.ExpiresAt.UtcDateTime,
            IsRevoked = model.IsRevoked,
            UserId = model.UserId,
            ReplacedByTokenId = model.ReplacedByTokenId
        };
    }
}
