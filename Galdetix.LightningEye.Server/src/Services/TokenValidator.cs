using System.Security.Claims;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Shared.Models.Config;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Validates access tokens signed with the JWT signing certificate, for the issuer and audiences of
/// the TokenService settings.
/// </summary>
public class TokenValidator : ITokenValidator
{
    private readonly JsonWebTokenHandler _handler = new() { MapInboundClaims = false };

    public TokenValidator(IOptions<TokenServiceConfig> config, ICertificateProvider certificateProvider)
    {
        var cfg = config.Value;
        TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = cfg.Issuer,
            ValidAudiences = cfg.Audiences?.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            IssuerSigningKey = new X509SecurityKey(certificateProvider.GetJwtValidationCertificate(), cfg.KeyId),
            RoleClaimType = ClaimTypes.Role,
            NameClaimType = ClaimTypes.Name,
        };
    }

    public TokenValidationParameters TokenValidationParameters { get; }

    /// <summary>
    /// Returns null when the token is not valid.
    /// </summary>
    public ClaimsPrincipal ValidateToken(string token)
    {
        var result = _handler.ValidateTokenAsync(token, TokenValidationParameters).GetAwaiter().GetResult();
        return result.IsValid ? new ClaimsPrincipal(result.ClaimsIdentity) : null!;
    }
}
