/*
 * Creates and rotates the tokens of a login session. A refresh token is 64 random bytes whose hash
 * goes to the auth store, and only the returned model carries the plain value. The access token is
 * a signed JWT that names that refresh token's id and carries the user's roles and access scopes.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Galdetix.LightningEye.Server.Data;
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Config;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Issues access tokens signed with the JWT signing certificate, and refresh tokens that are stored
/// only as their hash.
/// </summary>
public class TokenService(IAuthStore authStore, ICertificateProvider certificateProvider, IOptions<TokenServiceConfig> config) : ITokenService
{
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(7);

    private readonly JsonWebTokenHandler _handler = new();

    public async Task<RefreshToken> GenerateRefreshTokenAsync(string userId, CancellationToken ct = default)
    {
        // 64 bytes encode to an 88-character Base64 string.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        var entity = new RefreshToken
        {
            TokenHash = AuthUtils.GetHashedToken(token),
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = DateTimeOffset.UtcNow + RefreshTokenLifetime,
            UserId = userId
        }.ToEntity();

        await authStore.AddRefreshTokenAsync(entity, ct);

        // The model is built from the entity after the store add, then given the plain token that
        // the entity lacks.
        var refreshToken = entity.ToModel();
        refreshToken.Token = token;
        return refreshToken;
    }

    public async Task<RefreshToken> RefreshTokenAsync(RefreshToken oldToken, CancellationToken ct = default)
    {
        // The successor is stored first because the old token is revoked with the successor's id.
        var newToken = await GenerateRefreshTokenAsync(oldToken.UserId, ct);
        oldToken.Revoke(newToken.Id);
        await authStore.UpdateRefreshTokenAsync(oldToken.ToEntity(), ct);
        return newToken;
    }

    public async Task RevokeRefreshTokenAsync(RefreshToken oldToken, CancellationToken ct = default)
    {
        oldToken.Revoke();
        await authStore.UpdateRefreshTokenAsync(oldToken.ToEntity(), ct);
    }

    public AuthToken GenerateAuthToken(AppUser appUser, RefreshToken refreshToken)
    {
        var cfg = config.Value;
        // With a lifetime of 15 minutes, a token issued at 10:00 UTC expires at 10:15, and that
        // instant is also returned as its expiry.
        var expires = DateTime.UtcNow.AddMinutes(cfg.TokenLifetimeMinutes);

        // A fresh jti per token lets one access token be blacklisted on its own, and the refresh
        // token id claim lets a user revocation spare one session.
        List<Claim> claims =
        [
            new(ClaimTypes.NameIdentifier, appUser.Id),
            new(ClaimTypes.Name, appUser.Username),
            new(CustomClaimTypes.RefreshTokenId, refreshToken.Id.ToString()),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            .. appUser.Roles.Select(role => new Claim(ClaimTypes.Role, role)),
            .. appUser.Access.ToClaimScopes().Select(scope => new Claim(CustomClaimTypes.Access, scope))
        ];

        // Only the first configured audience is written, e.g. "app; web" gives "app", while the
        // validator accepts each one listed.
        var accessToken = _handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = cfg.Issuer,
            Audience = cfg.Audiences?.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault(),
            Subject = new ClaimsIdentity(claims),
            Expires = expires,
            SigningCredentials = new SigningCredentials(
                new X509SecurityKey(certificateProvider.GetJwtSigningCertificate(), cfg.KeyId), SecurityAlgorithms.RsaSha256)
        });

        return new AuthToken(accessToken, new DateTimeOffset(expires), refreshToken.Token, refreshToken.ExpiresAt);
    }
}
