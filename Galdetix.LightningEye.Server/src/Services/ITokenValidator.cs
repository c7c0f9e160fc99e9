using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Defines a method for validating an access token, and retrieves <see cref="TokenValidationParameters"/> from configuration.
/// </summary>
public interface ITokenValidator
{
    /// <summary>
    /// Built from configuration and exposed so other components can validate with identical
    /// parameters.
    /// </summary>
    TokenValidationParameters TokenValidationParameters { get; }
    
    /// <summary>
    /// Returns the principal extracted from the token string.
    /// </summary>
    ClaimsPrincipal ValidateToken(string token);
}
