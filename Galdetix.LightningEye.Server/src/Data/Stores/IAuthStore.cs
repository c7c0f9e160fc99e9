using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

/// <summary>
/// Authentication store interface for managing user and token data.
/// </summary>
public interface IAuthStore
{
  #region Users

  /// <summary>
  /// Retrieves a user by their GUID identifier.
  /// </summary>
  /// <param name="username">The user's GUID string.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>The user's <see cref="AppUser"/> object, with roles populated; or <c>null</c> if not found.</returns>
  Task<AppUser> GetUserByIdAsync(string username, CancellationToken ct = default);

  /// <summary>
  /// Retrieves all users, ordered by display name.
  /// </summary>
  Task<IEnumerable<AppUser>> GetUsersAsync(CancellationToken ct = default);

  /// <summary>
  /// Creates a new user with the specified display name, password, and roles.
  /// </summary>
  /// <param name="request">The display name and optional password of the user.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>
  /// An <see cref="IdentityOperationResult{T}"/> with the created user info on success,
  /// a validation error if the password does not meet policy, or an error if the user already exists.
  /// </returns>
  Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default);

  /// <summary>
  /// Updates a user's display name, admin status, username, and/or password.
  /// Current password of the user must be provided and verified for any changes.
  /// </summary>
  /// <param name="userId">The user's unique identifier.</param>
  /// <param name="request">The update request containing new values.</param>
  /// <param name="isAdmin">Whether the current authenticated user is an admin.</param>
  /// <param name="isEditingSelf">Whether the current authenticated user is editing their own record.</param>
  /// <param name="currentRefreshTokenId">
  /// The current refresh token ID, used by the caller for MQTT pre-disconnection decisions.
  /// When <c>null</c>, all refresh tokens (and thus all sessions) are invalidated when the password changes.
  /// </param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>
  /// An <see cref="IdentityOperationResult{T}"/> with the updated user info on success, or an error.
  /// </returns>
  Task<IdentityOperationResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request, bool isAdmin, bool isEditingSelf, int? currentRefreshTokenId = null, CancellationToken ct = default);

  #endregion

  #region RefreshTokens

  /// <summary>
  /// Retrieves a refresh token by its token string.
  /// </summary>
  /// <param name="token">The luid string.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>The corresponding <see cref="RefreshTokenEntity"/> if found; otherwise, <c>null</c>.</returns>
  Task<RefreshTokenEntity> GetRefreshTokenByTokenAsync(string token, CancellationToken ct = default);

  /// <summary>
  /// Adds a new refresh token to the store.
  /// </summary>
  /// <param name="refreshToken">The refresh token entity to add.</param>
  /// <param name="ct">Cancellation token.</param>
  Task AddRefreshTokenAsync(RefreshTokenEntity refreshToken, CancellationToken ct = default);

  /// <summary>
  /// Updates an existing refresh token in the store.
  /// </summary>
  /// <param name="refreshToken">The refresh token entity to update.</param>
  /// <param name="ct">Cancellation token.</param>
  Task UpdateRefreshTokenAsync(RefreshTokenEntity refreshToken, CancellationToken ct = default);

  /// <summary>
  /// Revokes all active refresh tokens for a specific user.
  /// </summary>
  /// <param name="userId">The ID of the user whose tokens should be revoked (GUID string).</param>
  /// <param name="exceptRefreshTokenId">Optional refresh token ID to exclude from revocation (typically the current token).</param>
  /// <param name="ct">Cancellation token.</param>
  Task RevokeAllRefreshTokensAsync(string userId, int? exceptRefreshTokenId = null, CancellationToken ct = default);

#endregion
}
