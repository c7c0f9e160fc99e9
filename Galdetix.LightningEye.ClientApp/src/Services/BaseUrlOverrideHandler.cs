namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// Rewrites the base URL of every outgoing request at send time, preserving the relative path.
/// This lets the base URL be resolved lazily after login.
/// </summary>
public sealed class BaseUrlOverrideHandler : DelegatingHandler
{
    private readonly IApiBaseUrlService _apiBaseUrlService;

    public BaseUrlOverrideHandler(IApiBaseUrlService apiBaseUrlService)
    {
        _apiBaseUrlService = apiBaseUrlService;
    }

    /// <summary>
    /// Must run before the request reaches the network; the host given at client creation time is
    /// discarded.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken  cancellationToken
    )
    {
        // Read on every send, so a base URL changed by a new login takes effect without rebuilding
        // the client.
        var baseUrl = _apiBaseUrlService.BaseUrl
            ?? throw new InvalidOperationException("API Base URL has not been configured. Ensure the login flow has completed.");
        var baseUri = new Uri(baseUrl.TrimEnd('/'));
        // Works only for absolute request URIs; PathAndQuery throws on a relative one.
        var relativeOrPath = request.RequestUri?.PathAndQuery ?? "/";

        request.RequestUri = new Uri(baseUri, relativeOrPath);

        return base.SendAsync(request, cancellationToken);
    }
}
