using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.Shared.Models;

using System.Net;
using System.Net.Http.Headers;

using UXDivers.Navigation;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// HTTP message handler that adds the JWT Bearer token to all API requests
/// Implements transparent JWT authentication for Refit API calls
/// </summary>
public class AuthHeaderHandler : DelegatingHandler
{
    /// <summary>
    /// Lazy so the authentication service is resolved only on first request; the handler can then
    /// be built before that service exists.
    /// </summary>
    private readonly Lazy<IAuthenticationService> _authenticationService;
    private readonly INavigationService            _navigationService;
    private readonly IApiBaseUrlService            _apiBaseUrlService;
    private readonly ILogger<AuthHeaderHandler>    _logger;

    public AuthHeaderHandler(
        Lazy<IAuthenticationService> authenticationService,
        INavigationService           navigationService,
        IApiBaseUrlService           apiBaseUrlService,
        ILogger<AuthHeaderHandler>   logger
    )
    {
        _authenticationService = authenticationService;
        _navigationService     = navigationService;
        _apiBaseUrlService     = apiBaseUrlService;
        _logger                = logger;
    }

    /// <summary>
    /// Auth endpoints never get a Bearer header or a refresh attempt, and a 401 from them is
    /// returned as is.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Don't add tokens to auth endpoints
        var isAuthEndpoint = IsAuthEndpoint(request);

        var canProceed = false;

        if (!isAuthEndpoint)
        {
            // May refresh the token before sending; a false result leaves the request without a
            // token unless it is the logout call.
            canProceed = await _authenticationService.Value.EnsureValidSessionAsync();
        }

        if (canProceed)
        {
            // Add Authorization header if we have a token
            var token = _authenticationService.Value.GetCurrentToken();

            // A session reported valid can still yield a null or empty token; the request then
            // goes out without the header.
            if (token != null && !string.IsNullOrEmpty(token.AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                _logger.LogDebug("Authorization token added to request {Method} {Uri}", request.Method, request.RequestUri);
            }
        }
        else
        {
            // Can't proceed normally — but still allow the logout endpoint if we have a (possibly just-refreshed) token.
            // Any other endpoint continues to be sent unauthenticated.
            if (IsLogoutEndpoint(request))
            {
                var token = _authenticationService.Value.GetCurrentToken();

                if (!string.IsNullOrEmpty(token?.AccessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                }
            }
            else
            {
                _logger.LogDebug("Authorization token not added to request {Method} {Uri} (user not authenticated)", request.Method, request.RequestUri);
            }
        }

        // Sent once with the header decided above; the 401 handling below sends at most one more
        // request.
        var response = await base.SendAsync(request, cancellationToken);

        // Handle 401 Unauthorized - token might be expired
        if (response.StatusCode == HttpStatusCode.Unauthorized && !isAuthEndpoint)
        {
            _logger.LogWarning("Unauthorized request: {Method} {Uri}", request.Method, request.RequestUri);

            // Only try to refresh if we had a token (not for already-logged-out state)
            if (_authenticationService.Value.GetCurrentToken() != null)
            {
                _logger.LogInformation("Token expired, attempting to refresh and retry request");

                // Try to refresh the token
                if (await _authenticationService.Value.EnsureValidSessionAsync())
                {
                    _logger.LogInformation("Token refreshed successfully, retrying request");

                    // Clone the request — we need to send it again with the new token
                    var clonedRequest = await CloneHttpRequestMessageAsync(request);

                    // Add new token
                    var newToken = _authenticationService.Value.GetCurrentToken();

                    if (newToken != null && !string.IsNullOrEmpty(newToken.AccessToken))
                    {
                        clonedRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken.AccessToken);
                    }

                    // Retry the request
                    response.Dispose();
                    // Only one retry; a second 401 triggers logout and that response is still
                    // returned to the caller.
                    response = await base.SendAsync(clonedRequest, cancellationToken);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.LogError("Request still unauthorized after token refresh, logging out");
                        await HandleLogoutAndNavigate();
                    }
                }
                else
                {
                    _logger.LogWarning("Token refresh failed, logging out user");
                    await HandleLogoutAndNavigate();
                }
            }
        }

        return response;
    }

    /// <summary>
    ///     Prepares for logout, logs out and navigates to login page
    /// </summary>
    private async Task HandleLogoutAndNavigate()
    {
        // Logout and navigation failures are only logged, so the caller still gets the 401
        // response instead of an exception.
        try
        {
            // Runs before LogoutAsync, which sends its own request through these handlers.
            _apiBaseUrlService.PrepareForLogout();
            await _authenticationService.Value.LogoutAsync();
            // Navigation replaces the whole ShellRegion stack with the login page.
            await _navigationService.NavigateAbsoluteAsync<LoginViewModel>("ShellRegion");

            _logger.LogInformation("User logged out and redirected to login");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during logout and navigation");
        }
    }

    /// <summary>
    /// Clones an HTTP request message so it can be sent again
    /// </summary>
    private async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage request)
    {
        // Request options and any custom properties are not copied, only method, URI, version,
        // headers and body.
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version
        };

        // Copy headers
        foreach (var header in request.Headers)
        {
            // The old Authorization header is copied too; the retry code replaces it only when a
            // new token is non-empty.
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // Copy content
        if (request.Content != null)
        {
            // Reads the entire body into memory; a streamed body that cannot be read a second time
            // makes this throw.
            var contentBytes = await request.Content.ReadAsByteArrayAsync();
            clone.Content = new ByteArrayContent(contentBytes);

            // Copy content headers
            foreach (var header in request.Content.Headers)
            {
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return clone;
    }

    /// <summary>
    /// Determines if the request is for an authentication endpoint
    /// </summary>
    private static bool IsAuthEndpoint(HttpRequestMessage request)
    {
        // Relative or missing URIs count as the empty path, which matches no auth endpoint.
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;

        // Substring match, so any path containing these segments, such as a longer one, is treated
        // as an auth endpoint.
        return path.Contains("/api/auth/login", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/api/auth/refresh", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/api/auth/logout",  StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines if the request is for the logout endpoint. Logout is treated as a special case in <see cref="SendAsync"/> so
    /// it can still be authenticated when the session could not be validated.
    /// </summary>
    private static bool IsLogoutEndpoint(HttpRequestMessage request)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;

        return path.Contains("/api/auth/logout", StringComparison.OrdinalIgnoreCase);
    }
}
