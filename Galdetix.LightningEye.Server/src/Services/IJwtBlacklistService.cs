using System.Security.Claims;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// In-memory JWT blacklist with automatic expiry cleanup.
/// </summary>
public interface IJwtBlacklistService
{
  /// <summary>
  /// Adds a JWT to the blacklist.
  /// </summary>
  /// <param name="jti">The JWT ID.</param>
  /// <param name="expiresUtc">The JWT expiry time.</param>
  void Revoke(string jti, DateTime expiresUtc);
    
  /// <summary>
  /// Checks if a JWT ID is revoked.
  /// </summary>
  /// <param name="jti">The JWT ID to check.</param>
  /// <returns>True if revoked and not expired; otherwise, False.</returns>
  bool IsRevoked(string jti);

  /// <summary>
  /// Invalidates access token for the specified user.
  /// </summary>
  /// <param name="userId">The user's unique identifier to invalidate access tokens for.</param>
  /// <param name="exceptRefreshTokenId">
  /// Optional refresh token ID. When provided, access tokens associated with this session are not invalidated.
  /// This is useful during profile updates (e.g., password change) to keep the current session active
  /// while invalidating all other sessions for the same user.
  /// </param>
  void RevokeUser(string userId, int? exceptRefreshTokenId = null);

  /// <summary>
  /// Checks the blacklist for revocation status, including user-wide revocations.
  /// </summary>
  /// <param name="principal">The ClaimsPrincipal of the authenticated user.</param>
  /// <returns>True if the token has been revoked; otherwise, False.</returns>
  bool IsRevoked(ClaimsPrincipal principal);
}
