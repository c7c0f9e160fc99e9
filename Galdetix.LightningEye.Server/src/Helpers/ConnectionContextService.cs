/*
 * Classifies each request as "local" or "remote" by the port it arrived on, then checks that scope
 * against a user's allowed access scopes.
 */
using Microsoft.Extensions.Options;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Config;

namespace Galdetix.LightningEye.Server.Helpers;

public class ConnectionContextService: IConnectionContextService
{
    private readonly int _localPort;

    public ConnectionContextService(IOptions<ServerApiConfig> serverApiConfig)
    {
        _localPort = serverApiConfig.Value.HttpsPort;
    }
    
    public string GetConnectionScope(HttpContext context)
    {
        // Only the configured HTTPS port counts as local. For example, with HttpsPort 5001 a
        // request accepted on port 5002 is "remote".
        return context.Connection.LocalPort != _localPort ? "remote" : "local";
    }

    public bool IsAccessAllowed(AccessScope userAccess, HttpContext context)
    {
        var scope = GetConnectionScope(context);
        var allowedScopes = userAccess.ToClaimScopes();
        return allowedScopes.Contains(scope); 
    }
}
