using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Interface for JWT token generation, validation, and refresh operations.
/// </summary>
public interface ITokenService
{
  /// <summary>
  /// Generates a refresh token for specified user.
  /// </summary>
  /// <param name="userId">The user's ID.</param>
  /// <param name="ct">The cancellation token.</param>
  /// <returns>Refresh token record.</returns>
  Task<RefreshToken> GenerateRefreshTokenAsync(string userId, CancellationToken ct = default);
    
  /// <summary>
  /// Refreshes and issues a new refresh token. (Hard-refresh)
  /// </summary>
  /// <param name="oldToken">The current refresh token.</param>
  /// <param name="ct">The cancellation token.</param>
  /// <returns>New refresh token.</returns>
  Task<RefreshToken> RefreshTokenAsync(RefreshToken oldToken, CancellationToken ct = default);

  /// <summary>
  /// Revokes the specified refresh token.
  /// </summary>
  /// <param name="oldToken">The refresh token to revoke.</param>
  /// <param name="ct">The cancellation token.</param>
  Task RevokeRefreshTokenAsync(RefreshToken oldToken, CancellationToken ct = default);

  /// <summary>
  /// Generates an access token for specified refresh token.
  /// </summary>
  /// <param name="appUser">The application user.</param>
  /// <param name="refreshToken">The validated refresh token.</param>
  /// <returns><see cref="AuthToken"/> object containing both AccessToken and RefreshToken JWT.</returns>
  AuthToken GenerateAuthToken(AppUser appUser, RefreshToken refreshToken);
}
