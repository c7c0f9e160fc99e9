using Microsoft.AspNetCore.Http;

namespace Galdetix.LightningEye.Server.Authorization;

/// <summary>
/// Endpoint filter that restricts endpoint access to HTTP/HTTPS connections only.
/// Returns HTTP 404 for requests made over Named Pipe (IPC) connections.
/// 
/// Use this filter for management/configuration endpoints that should never
/// be accessible via IPC for security isolation purposes.
/// </summary>
public class HttpOnlyFilter : IEndpointFilter
{
    /// <summary>
    /// Validates if the request is from an HTTP connection.
    /// </summary>
    /// <param name="context">The endpoint filter invocation context.</param>
    /// <param name="next">The next endpoint in the pipeline.</param>
    /// <returns>404 Not Found if IPC, otherwise continues to next filter.</returns>
    public ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        ConnectionInfo connection = context.HttpContext.Connection;
        // This uses the same null-address test as NamedPipeOnlyFilter. The two filters must stay
        // consistent, or an endpoint may be reachable by both transports or by neither.
        bool isNamedPipe = connection.LocalIpAddress == null && connection.RemoteIpAddress == null;

        if (isNamedPipe)
        {
            ILogger<HttpOnlyFilter> logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<HttpOnlyFilter>>();
            logger.LogWarning(
                "API endpoint accessed via Named Pipe. Path={Path}",
                context.HttpContext.Request.Path);

            // A 404 is returned so the endpoint looks absent over the pipe.
            return ValueTask.FromResult<object?>(Results.NotFound());
        }

        return next(context);
    }
}
