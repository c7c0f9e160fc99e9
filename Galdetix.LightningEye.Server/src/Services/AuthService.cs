using Microsoft.AspNetCore.Identity;
using Galdetix.LightningEye.Server.BrokerMQTT;
using Galdetix.LightningEye.Server.Data;
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Log in, token refresh and log out, and the user changes that end sessions: the refresh tokens
/// are revoked in the store, the access tokens in the blacklist, and the MQTT connections dropped.
/// </summary>
public class AuthService(
    IAuthStore authStore,
    ITokenService tokenService,
    UserManager<AppUserEntity> userManager,
    IJwtBlacklistService jwtBlacklistService,
    IMqttClientManager mqttClientManager) : IAuthService
{
    public Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default)
        => authStore.CreateUserAsync(request, ct);

    public async Task<IdentityOperationResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request, bool isAdmin, bool isEditingSelf, int? currentRefreshTokenId = null, CancellationToken ct = default)
    {
        var result = await authStore.UpdateUserAsync(userId, request, isAdmin, isEditingSelf, currentRefreshTokenId, ct);
        if (result.SessionsRevoked)
        {
            // Blacklisted first, so a dropped MQTT client cannot reconnect with its access token.
            jwtBlacklistService.RevokeUser(userId, result.KeptRefreshTokenId);
            await mqttClientManager.DisconnectByUserIdAsync(userId, result.KeptRefreshTokenId?.ToString());
        }

        return result;
    }

    /// <summary>
    /// An unknown user or a wrong password throws ArgumentException; a user whose access scope
    /// does not cover the connection's scope throws UnauthorizedAccessException.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LoginRequest request, string connectionScope, CancellationToken ct = default)
    {
        var user = await userManager.FindByNameAsync(request.Username ?? string.Empty);
        if (user is null || !await userManager.CheckPasswordAsync(user, request.Password ?? string.Empty))
            throw new ArgumentException("Invalid username or password.");

        if (!user.Access.ToClaimScopes().Contains(connectionScope))
            throw new UnauthorizedAccessException($"User {user.UserName} may not connect from a {connectionScope} connection.");

        var refreshToken = await tokenService.GenerateRefreshTokenAsync(user.Id, ct);
        var appUser = await user.ToModelAsync(userManager);
        return new LoginResponse(tokenService.GenerateAuthToken(appUser, refreshToken), appUser);
    }

    /// <summary>
    /// A missing token throws ArgumentException; an unknown, revoked or expired one, or one whose
    /// user is gone, throws InvalidOperationException.
    /// </summary>
    public async Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new ArgumentException("The refresh token is required.", nameof(refreshToken));

        var stored = (await authStore.GetRefreshTokenByTokenAsync(AuthUtils.GetHashedToken(refreshToken), ct))?.ToModel();
        if (stored is null || !stored.CanBeUsed)
            throw new InvalidOperationException("The refresh token is invalid, revoked or expired.");

        var user = await authStore.GetUserByIdAsync(stored.UserId, ct)
                   ?? throw new InvalidOperationException("The refresh token's user does not exist.");

        var newToken = await tokenService.RefreshTokenAsync(stored, ct);
        return new LoginResponse(tokenService.GenerateAuthToken(user, newToken), user);
    }

    public async Task<int?> LogoutAsync(string refreshTokenValue, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(refreshTokenValue))
            return null;

        var stored = (await authStore.GetRefreshTokenByTokenAsync(AuthUtils.GetHashedToken(refreshTokenValue), ct))?.ToModel();
        if (stored is null || stored.IsRevoked)
            return null;

        await tokenService.RevokeRefreshTokenAsync(stored, ct);
        await mqttClientManager.DisconnectByRefreshTokenIdAsync(stored.Id.ToString());
        return stored.Id;
    }

    /// <summary>
    /// An unknown user throws ArgumentException; a delete the identity store refuses throws
    /// InvalidOperationException. The refresh tokens go with the user (cascade).
    /// </summary>
    public async Task DeleteUserAsync(string userId, CancellationToken ct = default)
    {
        var user = await userManager.FindByIdAsync(userId) ?? throw new ArgumentException("User not found.", nameof(userId));

        jwtBlacklistService.RevokeUser(userId);
        await mqttClientManager.DisconnectByUserIdAsync(userId);

        var result = await userManager.DeleteAsync(user);
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
    }
}
