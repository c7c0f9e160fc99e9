using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Authentication and user management service.
/// </summary>
public interface IAuthService
{
  #region Users

  /// <summary>
  /// Creates a user from a display name and an optional password. Returns a validation error for a
  /// password that fails policy, or an error if the user already exists.
  /// </summary>
  Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default);

  /// <summary>
  /// Updates an existing user's display name, admin status, and/or password.
  /// Pre-invalidates MQTT connections for the target user before persisting changes to database.
  /// </summary>
  /// <param name="userId">The GUID identifier of the user to update.</param>
  /// <param name="request">The update request containing new values.</param>
  /// <param name="isAdmin">Whether the current authenticated user is an admin (determines if IsAdmin field changes are allowed).</param>
  /// <param name="isEditingSelf">Whether the current authenticated user is editing their own record.</param>
  /// <param name="currentRefreshTokenId">The current refresh token ID, used to determine whether to preserve the user's current sessions or invalidate all sessions after a password change. Pass <c>null</c> to invalidate all sessions.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>An <see cref="IdentityOperationResult{T}"/> with the updated user info on success, or an error.</returns>
  Task<IdentityOperationResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request, bool isAdmin, bool isEditingSelf, int? currentRefreshTokenId = null, CancellationToken ct = default);

  #endregion

  #region Tokens

  /// <summary>
  /// connectionScope comes from IConnectionContextService. It is "host" for non-MQTT transports and
  /// the session JwtId for MQTT.
  /// </summary>
  Task<LoginResponse> LoginAsync(LoginRequest request, string connectionScope, CancellationToken ct = default);

  /// <summary>
  /// Takes the raw refresh token string. ITokenService's hard refresh issues a new refresh token in
  /// place of the old one.
  /// </summary>
  Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default);

  /// <summary>
  /// Revokes the given refresh token (soft-revoke) and disconnects any active MQTT clients
  /// associated with its session. Returns the revoked record's ID on success, or <c>null</c> if the
  /// token is not found or already revoked.
  /// </summary>
  /// <param name="refreshTokenValue">The raw refresh token string, or <c>null</c> for a no-op (HTTP-only clients).</param>
  /// <param name="ct">Cancellation token.</param>
  Task<int?> LogoutAsync(string refreshTokenValue, CancellationToken ct = default);

  /// <summary>
  /// Deletes a user and all of their associated refresh tokens by their GUID.
  /// Active MQTT connections for the user are pre-terminated before the database delete
  /// so clients are evicted immediately rather than waiting for their token to expire.
  /// </summary>
  /// <param name="userId">The GUID identifier of the user to delete.</param>
  /// <param name="ct">Cancellation token.</param>
  Task DeleteUserAsync(string userId, CancellationToken ct = default);

  #endregion
}
