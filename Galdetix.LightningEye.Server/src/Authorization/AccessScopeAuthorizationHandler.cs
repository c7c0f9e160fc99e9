using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Galdetix.LightningEye.Server.Helpers;

namespace Galdetix.LightningEye.Server.Authorization;

/// <summary>
/// Authorization requirement for access scope.
/// </summary>
public class AccessScopeRequirement : IAuthorizationRequirement { }

/// <summary>
/// Authorization handler that validates user access scope (Named Pipe or HTTP).
/// Validates that the user's JWT token contains Access claims that allow the current connection type.
/// </summary>
public class AccessScopeAuthorizationHandler : AuthorizationHandler<AccessScopeRequirement>
{
    private readonly IConnectionContextService _connectionContextService;
    private readonly ILogger<AccessScopeAuthorizationHandler> _logger;

    public AccessScopeAuthorizationHandler(
        IConnectionContextService connectionContextService,
        ILogger<AccessScopeAuthorizationHandler> logger)
    {
        _connectionContextService = connectionContextService;
        _logger = logger;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        AccessScopeRequirement requirement)
    {
        // Get HTTP context
        if (context.Resource is not HttpContext httpContext)
        {
            // Without an HttpContext the connection type cannot be determined, so the requirement
            // fails.
            _logger.LogWarning("AccessScopeAuthorizationHandler: No HttpContext available");
            context.Fail();
            return Task.CompletedTask;
        }

        // Identify current connection type
        string connectionScope = _connectionContextService.GetConnectionScope(httpContext);

        // Get user's access claims from JWT
        List<string> allowedScopes = context.User.FindAll("Access")
            .Select(c => c.Value)
            .ToList();

        // A token with no Access claim is refused rather than treated as allowing every scope.
        if (allowedScopes.Count == 0)
        {
            _logger.LogWarning("AccessScopeAuthorizationHandler: No access claims found in token");
            context.Fail();
            return Task.CompletedTask;
        }

        // Validate if connection type is allowed
        if (allowedScopes.Contains(connectionScope))
        {
            context.Succeed(requirement);
        }
        else
        {
            string username = context.User.Identity?.Name ?? "unknown";
            _logger.LogWarning(
                "Access denied for user {Username}: connection is {ConnectionScope} but user only has access to {AllowedScopes}",
                username, connectionScope, string.Join(", ", allowedScopes));
            // Calling Fail makes the policy fail even if another handler succeeds.
            context.Fail();
        }

        return Task.CompletedTask;
    }
}
