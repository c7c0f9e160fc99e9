/*
 * Session contract: login returns a LoginResult and token refresh reports a RefreshResult. Changes
 * in authentication state, logouts and session expiry each arrive as a separate event.
 */
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.Shared.Models;
using System;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface IAuthenticationService
{
    bool IsAuthenticated { get; }
    event EventHandler<bool> AuthenticationStateChanged;
    event EventHandler LoggedOut;
    event EventHandler SessionExpired;

    Task<bool> EnsureValidSessionAsync();

    Task<RefreshResult> ForceRefreshTokenAsync();

    Task<LoginResult> LoginAsync(string username, string password, bool rememberMe = false);

    Task LogoutAsync();

    AuthToken GetCurrentToken();

    AppUser GetAppUser();
}
