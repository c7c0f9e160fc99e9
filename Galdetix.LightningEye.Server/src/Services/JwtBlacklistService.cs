using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Revoked token ids until they expire, and per user the time from which the user's earlier tokens
/// are revoked, except those of one kept session.
/// </summary>
public class JwtBlacklistService : IJwtBlacklistService
{
    private readonly ConcurrentDictionary<string, DateTime> _revokedTokens = new();
    private readonly ConcurrentDictionary<string, (DateTimeOffset RevokedAt, int? ExceptRefreshTokenId)> _revokedUsers = new();

    public void Revoke(string jti, DateTime expiresUtc)
    {
        foreach (var expired in _revokedTokens.Where(t => t.Value <= DateTime.UtcNow))
            _revokedTokens.TryRemove(expired.Key, out _);

        _revokedTokens[jti] = expiresUtc;
    }

    public bool IsRevoked(string jti) => _revokedTokens.TryGetValue(jti, out var expiresUtc) && expiresUtc > DateTime.UtcNow;

    public void RevokeUser(string userId, int? exceptRefreshTokenId = null) => _revokedUsers[userId] = (DateTimeOffset.UtcNow, exceptRefreshTokenId);

    public bool IsRevoked(ClaimsPrincipal principal)
    {
        var jti = principal.FindFirst(JwtRegisteredClaimNames.Jti)?.Value;
        if (jti is not null && IsRevoked(jti))
            return true;

        var userId = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (userId is null || !_revokedUsers.TryGetValue(userId, out var revoked))
            return false;

        if (revoked.ExceptRefreshTokenId is { } kept && principal.FindFirst(CustomClaimTypes.RefreshTokenId)?.Value == kept.ToString())
            return false;

        // "iat" is in whole seconds, so a token issued in the second of the revocation is revoked too.
        return !long.TryParse(principal.FindFirst(JwtRegisteredClaimNames.Iat)?.Value, out var issuedAt)
               || issuedAt <= revoked.RevokedAt.ToUnixTimeSeconds();
    }
}
