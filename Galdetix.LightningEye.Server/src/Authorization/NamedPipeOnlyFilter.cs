using Microsoft.AspNetCore.Http;

namespace Galdetix.LightningEye.Server.Authorization;

/// <summary>
/// Endpoint filter that restricts endpoint access to Named Pipe (IPC) connections only.
/// Returns HTTP 404 for requests made over TCP/IP connections.
/// 
/// Use this filter for IPC-specific management endpoints that should never
/// be accessible from HTTP clients, even if they bypass proxy configuration.
/// </summary>
public class NamedPipeOnlyFilter : IEndpointFilter
{
    /// <summary>
    /// Validates if the request is from a Named Pipe connection.
    /// </summary>
    /// <param name="context">The endpoint filter invocation context.</param>
    /// <param name="next">The next endpoint in the pipeline.</param>
    /// <returns>404 Not Found if HTTP, otherwise continues to next filter.</returns>
    public ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        ConnectionInfo connection = context.HttpContext.Connection;
        // A connection with neither a local nor a remote IP address is treated as a named pipe.
        // Any TCP connection has at least one of the two.
        bool isNamedPipe = connection.LocalIpAddress == null && connection.RemoteIpAddress == null;

        if (!isNamedPipe)
        {
            ILogger<NamedPipeOnlyFilter> logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<NamedPipeOnlyFilter>>();
            logger.LogWarning(
                "IPC endpoint accessed via HTTP. Path={Path}, RemoteIp={RemoteIp}, LocalPort={LocalPort}",
                context.HttpContext.Request.Path,
                connection.RemoteIpAddress,
                connection.LocalPort);

            // A 404 is returned instead of a 403, so the endpoint looks absent over HTTP.
            return ValueTask.FromResult<object?>(Results.NotFound());
        }

        return next(context);
    }
}
