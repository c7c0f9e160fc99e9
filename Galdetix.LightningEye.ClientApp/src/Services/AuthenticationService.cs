/*
 * Keeps the client's signed-in session: an in-memory token pair and user from login or refresh,
 * plus an optional refresh token saved as JSON in Windows Credential Manager when the user chose
 * to be remembered. The constructor reads any saved refresh token but no access token. After a
 * restart, EnsureValidSessionAsync must therefore refresh before IsAuthenticated can be true.
 * Login, the two refresh paths and logout share _currentToken, _appUser, _storedRefreshToken and
 * _rememberMe, and report changes through three events. Responses that reject the refresh token
 * end in LogoutAsync, which clears memory, storage and the persisted API base URL.
 */
using Meziantou.Framework.Win32;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <inheritdoc />
public class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Credential Manager target name used to write, read and delete the saved refresh token;
    /// CredentialUsername below is supplied only when writing.
    /// </summary>
    private const string CredentialTarget = "LightningEye.AuthToken";
    private const string CredentialUsername = "LightningEye.User";

    private readonly ILightningEyeApi _api;
    private readonly IApiBaseUrlService _apiBaseUrlService;
    private readonly ILogger<AuthenticationService> _logger;

    /// <summary>
    /// Full token pair from the last login or refresh; null after logout, and after a restart until
    /// a refresh succeeds.
    /// </summary>
    private AuthToken? _currentToken;
    private AppUser? _appUser;
    /// <summary>
    /// Refresh token and expiry read from storage at startup; each refresh path falls back to it
    /// when _currentToken is null, and ClearTokenFromStorage sets it back to null.
    /// </summary>
    private StoredRefreshToken? _storedRefreshToken;
    /// <summary>
    /// Decides whether a successful refresh rewrites storage; it is set from the login choice, or
    /// set to true when a saved token is loaded at startup.
    /// </summary>
    private bool _rememberMe;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationService"/> class.
    /// </summary>
    /// <param name="api">The Refit API client.</param>
    /// <param name="apiBaseUrlService">The API base URL persistence service.</param>
    /// <param name="logger">The logger.</param>
    public AuthenticationService(
        ILightningEyeApi api,
        IApiBaseUrlService apiBaseUrlService,
        ILogger<AuthenticationService> logger)
    {
        _api = api;
        _apiBaseUrlService = apiBaseUrlService;
        // The logger must be assigned before the load below, because LoadTokenFromStorage logs on
        // each of its paths.
        _logger = logger;

        // Try to load token from storage on startup
        LoadTokenFromStorage();
    }

    /// <inheritdoc />
    public bool IsAuthenticated =>
        _currentToken != null &&
        !string.IsNullOrEmpty(_currentToken.AccessToken) &&
        _currentToken.AccessTokenExpirationDate > DateTime.UtcNow;

    /// <inheritdoc />
    public event EventHandler<bool>? AuthenticationStateChanged;

    /// <inheritdoc />
    public event EventHandler? LoggedOut;

    /// <inheritdoc />
    public event EventHandler? SessionExpired;

    /// <inheritdoc />
    public async Task<bool> EnsureValidSessionAsync()
    {
        // If we have a valid access token, we're good
        if (_currentToken != null &&
            !string.IsNullOrEmpty(_currentToken.AccessToken) &&
            _currentToken.AccessTokenExpirationDate > DateTime.UtcNow)
        {
            _logger.LogDebug("Access token is still valid");
            // Listeners get AuthenticationStateChanged(true) on every call that finds a valid
            // token, not only when the state changes.
            AuthenticationStateChanged?.Invoke(this, true);
            return true;
        }

        // Try to refresh using the stored or current refresh token
        var refreshToken = _currentToken?.RefreshToken ?? _storedRefreshToken?.RefreshToken;
        // Example: the access token expired at 10:00, it is now 10:05 and the refresh token
        // expires the next day, so the first check fails, this check passes and
        // RefreshAccessTokenAsync is called.
        var refreshTokenExpiration = _currentToken?.RefreshTokenExpirationDate ?? _storedRefreshToken?.RefreshTokenExpirationDate;

        if (string.IsNullOrEmpty(refreshToken))
        {
            _logger.LogDebug("No authentication token available");
            // Returns without any event or logout, since there is no session to clear.
            return false;
        }

        if (refreshTokenExpiration <= DateTime.UtcNow)
        {
            _logger.LogWarning("Refresh token is expired, user needs to login again");
            // An expired refresh token cannot be renewed, so the session is closed; this raises
            // AuthenticationStateChanged(false) and LoggedOut, but not SessionExpired.
            await LogoutAsync();
            return false;
        }

        _logger.LogInformation("Access token expired or missing, attempting to refresh");
        // RefreshAccessTokenAsync raises no state event itself, so the true notification is raised
        // here; on some failures it has already logged out.
        var success = await RefreshAccessTokenAsync();

        if (success)
        {
            AuthenticationStateChanged?.Invoke(this, true);
        }

        return success;
    }

    /// <inheritdoc />
    public async Task<LoginResult> LoginAsync(string username, string password, bool rememberMe = false)
    {
        try
        {
            var loginRequest = new LoginRequest(username, password);
            var response = await _api.LoginAsync(loginRequest);

            _currentToken = response?.Token;
            _appUser = response?.User;

            // Success needs both a token and a user in the response; a null response, or one
            // missing either part, gives UnknownError.
            if (_currentToken != null && _appUser != null)
            {
                _rememberMe = rememberMe;
                if (rememberMe)
                {
                    // Only the refresh token and its expiry are written, replacing any earlier
                    // entry under the same target; the access token stays in memory.
                    SaveTokenToStorage(_currentToken);
                    _logger.LogInformation("User {Username} authenticated successfully (token saved)", username);
                }
                else
                {
                    // A session-only login deletes any token remembered by an earlier login, so
                    // the next restart finds nothing to restore.
                    ClearTokenFromStorage();
                    _logger.LogInformation("User {Username} authenticated successfully (session only)", username);
                }

                AuthenticationStateChanged?.Invoke(this, true);
                return LoginResult.Success;
            }

            _logger.LogWarning("Login returned null token for user {Username}", username);
            return LoginResult.UnknownError;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Exception filters are tried in order: 401 maps to InvalidCredentials, 403 to
            // AccessDenied, and any other HTTP status to ServerError.
            _logger.LogWarning("Invalid credentials for user {Username}", username);
            return LoginResult.InvalidCredentials;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            _logger.LogWarning(ex, "Access denied for user {Username}: {Content}", username, ex.Content);
            return LoginResult.AccessDenied;
        }
        catch (Refit.ApiException ex)
        {
            _logger.LogError(ex, "Error attempting to authenticate user {Username}: {StatusCode}", username, ex.StatusCode);
            return LoginResult.ServerError;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error attempting to authenticate user {Username}", username);
            return LoginResult.NetworkError;
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient timeouts surface as TaskCanceledException rather than
            // HttpRequestException, so they need their own catch, and they share NetworkError.
            _logger.LogError(ex, "Request timeout attempting to authenticate user {Username}", username);
            return LoginResult.NetworkError;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error attempting to authenticate user {Username}", username);
            return LoginResult.UnknownError;
        }
    }

    /// <inheritdoc />
    public async Task LogoutAsync()
    {
        // Only the in-memory refresh token is sent to the server; a token known only from storage
        // is removed locally, with no server call.
        var refreshToken = _currentToken?.RefreshToken;

        if (!string.IsNullOrEmpty(refreshToken))
        {
            try
            {
                await _api.LogoutAsync(new RefreshTokenRequest(refreshToken));
                _logger.LogInformation("Logout successful, token invalidated on server");
            }
            catch (Exception ex)
            {
                // Log error but continue with local cleanup
                _logger.LogWarning(ex, "Error calling logout API, clearing local session anyway");
            }
        }

        // Local cleanup runs whether or not the server call succeeded, and it includes clearing
        // the persisted API base URL.
        _currentToken = null;
        ClearTokenFromStorage();
        _appUser = null;
        _apiBaseUrlService.ClearPersistedUrl();

        _logger.LogInformation("Session closed and token cleared");
        // Listeners see AuthenticationStateChanged(false) before LoggedOut.
        AuthenticationStateChanged?.Invoke(this, false);
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public AuthToken? GetCurrentToken() => _currentToken;

    /// <inheritdoc />
    public AppUser? GetAppUser() => _appUser;

    /// <inheritdoc />
    public async Task<RefreshResult> ForceRefreshTokenAsync()
    {
        // Unlike EnsureValidSessionAsync, this path checks no expiry; the server decides whether
        // the token is still accepted.
        var refreshToken = _currentToken?.RefreshToken ?? _storedRefreshToken?.RefreshToken;

        if (string.IsNullOrEmpty(refreshToken))
        {
            _logger.LogWarning("No refresh token available for force refresh");
            // Having no token at all is treated as an expired session, so SessionExpired,
            // AuthenticationStateChanged(false) and LoggedOut all fire.
            await HandleSessionExpiredAsync();
            return RefreshResult.SigninNeeded;
        }

        _logger.LogInformation("Forcing token refresh via HTTP");

        try
        {
            var request = new RefreshTokenRequest(refreshToken);
            var response = await _api.RefreshTokenAsync(request);

            if (response?.Token != null)
            {
                _currentToken = response.Token;
                _appUser = response.User;
                // A successful refresh rewrites storage only when the session was remembered, so
                // a session-only sign-in does not persist across restarts.
                if (_rememberMe)
                {
                    SaveTokenToStorage(response.Token);
                }
                _logger.LogInformation("Token force-refreshed successfully");
                // Unlike RefreshAccessTokenAsync, this path raises the state event itself.
                AuthenticationStateChanged?.Invoke(this, true);
                return RefreshResult.Refreshed;
            }

            _logger.LogWarning("Force refresh returned null or empty token");
            await HandleSessionExpiredAsync();
            return RefreshResult.SigninNeeded;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A 401 or a 400 means the token will not be accepted, so the session is ended; any
            // other status keeps the session and asks the caller to retry, for example a 503 gives
            // Retry.
            _logger.LogWarning("Force refresh failed: token is invalid or revoked");
            await HandleSessionExpiredAsync();
            return RefreshResult.SigninNeeded;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            _logger.LogWarning("Force refresh failed: invalid refresh token request");
            await HandleSessionExpiredAsync();
            return RefreshResult.SigninNeeded;
        }
        catch (Refit.ApiException ex)
        {
            _logger.LogError(ex, "Force refresh failed with status: {StatusCode}", ex.StatusCode);
            return RefreshResult.Retry;
        }
        catch (HttpRequestException ex)
        {
            // Network failures and unexpected exceptions also leave the tokens in place and return
            // Retry.
            _logger.LogError(ex, "Network error during force refresh");
            return RefreshResult.Retry;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during force refresh");
            return RefreshResult.Retry;
        }
    }

    /// <summary>
    /// Handles session expiration by clearing the session and notifying listeners.
    /// </summary>
    private async Task HandleSessionExpiredAsync()
    {
        _logger.LogInformation("Session expired, user needs to re-login");
        // SessionExpired is raised before LogoutAsync, so its handlers run while the token is
        // still held; LogoutAsync then raises its own two events.
        SessionExpired?.Invoke(this, EventArgs.Empty);
        await LogoutAsync();
    }

    /// <summary>
    /// Attempts to refresh the access token using the stored refresh token.
    /// </summary>
    /// <returns>True if refresh was successful, false otherwise.</returns>
    private async Task<bool> RefreshAccessTokenAsync()
    {
        // EnsureValidSessionAsync is the only caller and has already found a non-empty token, so
        // this check only guards against other use.
        var refreshToken = _currentToken?.RefreshToken ?? _storedRefreshToken?.RefreshToken;

        if (string.IsNullOrEmpty(refreshToken))
        {
            _logger.LogWarning("No refresh token available");
            return false;
        }

        try
        {
            var request = new RefreshTokenRequest(refreshToken);
            var response = await _api.RefreshTokenAsync(request);

            if (response?.Token != null)
            {
                _currentToken = response.Token;
                _appUser = response.User;
                // As in the forced refresh, the new refresh token is written to storage only
                // when the session was remembered.
                if (_rememberMe)
                {
                    SaveTokenToStorage(response.Token);
                }
                _logger.LogInformation("Access token refreshed successfully");
                return true;
            }

            _logger.LogWarning("Token refresh returned null or empty token");
            // A response without a token, a 401 and a 400 all end the session through LogoutAsync,
            // without raising SessionExpired.
            await LogoutAsync();
            return false;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _logger.LogWarning("Refresh token is invalid or revoked, user needs to login again");
            await LogoutAsync();
            return false;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            _logger.LogWarning("Invalid refresh token request");
            await LogoutAsync();
            return false;
        }
        catch (Refit.ApiException ex)
        {
            // Other HTTP statuses, and the network errors caught below, return false but keep the
            // tokens, so a later call can try again.
            _logger.LogError(ex, "Error attempting to refresh token: {StatusCode}", ex.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            // Don't clear the session for other errors (network issues, etc.)
            _logger.LogError(ex, "Unexpected error attempting to refresh token");
            return false;
        }
    }

    /// <summary>
    /// Saves the refresh token to Windows Credential Manager for persistence.
    /// </summary>
    /// <param name="token">The token to save.</param>
    private void SaveTokenToStorage(AuthToken token)
    {
        // Systems that fail this version check skip Credential Manager, so nothing is saved and
        // remember-me does not survive a restart.
        if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600))
        {
            _logger.LogWarning("Windows version too old for Credential Manager");
            return;
        }

        try
        {
            // The JSON secret holds only the refresh token and its expiry; the access token is
            // never written.
            var storedToken = new StoredRefreshToken(token.RefreshToken, token.RefreshTokenExpirationDate);
            var json = System.Text.Json.JsonSerializer.Serialize(storedToken);

            // LocalMachine persistence keeps the credential for later logon sessions on this
            // computer, which lets a remembered login outlive a sign-out of Windows.
            CredentialManager.WriteCredential(
                applicationName: CredentialTarget,
                userName: CredentialUsername,
                secret: json,
                persistence: CredentialPersistence.LocalMachine);

            _logger.LogInformation("Refresh token saved to Windows Credential Manager");
        }
        catch (Exception ex)
        {
            // Save failures are logged and swallowed, so a login or refresh still succeeds when
            // storage fails.
            _logger.LogError(ex, "Error saving token to secure storage");
        }
    }

    /// <summary>
    /// Loads the refresh token from Windows Credential Manager.
    /// </summary>
    private void LoadTokenFromStorage()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600))
        {
            _logger.LogWarning("Windows version too old for Credential Manager");
            return;
        }

        try
        {
            var credential = CredentialManager.ReadCredential(CredentialTarget);

            // An absent or empty credential only means that nothing was remembered.
            if (credential == null || string.IsNullOrEmpty(credential.Password))
            {
                _logger.LogDebug("No stored refresh token found");
                return;
            }

            // The secret written by SaveTokenToStorage comes back as the credential's Password.
            var storedToken = System.Text.Json.JsonSerializer.Deserialize<StoredRefreshToken>(credential.Password);

            if (storedToken != null && !string.IsNullOrEmpty(storedToken.RefreshToken))
            {
                // Only an unexpired token is kept. Loading it also sets _rememberMe, so later
                // refreshes keep the saved entry current.
                if (storedToken.RefreshTokenExpirationDate > DateTime.UtcNow)
                {
                    _storedRefreshToken = storedToken;
                    _rememberMe = true;
                    _logger.LogInformation("Refresh token loaded from secure storage (access token will be obtained on first use)");
                }
                else
                {
                    _logger.LogInformation("Stored refresh token is expired, clearing storage");
                    ClearTokenFromStorage();
                }
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Unreadable JSON is deleted so the next start does not fail the same way; other
            // errors leave the entry in place.
            _logger.LogError(ex, "Error deserializing stored token");
            ClearTokenFromStorage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading token from secure storage");
        }
    }

    /// <summary>
    /// Removes the stored refresh token from Windows Credential Manager.
    /// </summary>
    private void ClearTokenFromStorage()
    {
        // The in-memory copy is cleared first, even on systems where the version check below skips
        // Credential Manager.
        _storedRefreshToken = null;

        if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600))
        {
            return;
        }

        try
        {
            CredentialManager.DeleteCredential(CredentialTarget);
            _logger.LogInformation("Token removed from Windows Credential Manager");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1168) // ERROR_NOT_FOUND
        {
            // No credential to delete, that's fine
        }
        catch (Exception ex)
        {
            // Errors other than a missing entry are logged and swallowed, so logout and login
            // continue even when deletion fails.
            _logger.LogError(ex, "Error clearing token from secure storage");
        }
    }

    /// <summary>
    /// Helper record for storing refresh token data.
    /// </summary>
    private record StoredRefreshToken(string RefreshToken, DateTimeOffset RefreshTokenExpirationDate);
}
