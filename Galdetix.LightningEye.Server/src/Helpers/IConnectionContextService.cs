using Microsoft.AspNetCore.Http;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Helpers;

/// <summary>
/// Provides per-request connection context and access authorization for all transport layers
/// (HTTPS, HTTP, Named Pipes, MQTT). Encapsulates transport-specific session handling.
/// </summary>
public interface IConnectionContextService
{
  /// <summary>
  /// Returns the session identifier for the current connection.
  /// For MQTT connections this is the authenticated session's <c>JwtId</c>, enabling
  /// connection pre-disconnection when a session is revoked. All other transport layers
  /// return <see cref="LoginRequest.ConnectionScopeHost"/>.
  /// </summary>
  /// <param name="context">The current HTTP context.</param>
  /// <returns>
  /// <see cref="LoginRequest.ConnectionScopeHost"/> (i.e. <c>"host"</c>) for HTTPS, HTTP, and Named Pipes,
  /// or the authenticated session's <c>JwtId</c> for MQTT.
  /// </returns>
  string GetConnectionScope(HttpContext context);

  /// <summary>
  /// Determines whether the current connection is permitted to access resources at the requested access level.
  /// Combines the user's assigned <paramref name="userAccess"/> tier with the transport layer's exposure level.
  /// </summary>
  /// <param name="userAccess">The access tier assigned to the authenticated user.</param>
  /// <param name="context">The current HTTP context.</param>
  /// <returns><c>True</c> if access is allowed; otherwise, <c>False</c>.</returns>
  bool IsAccessAllowed(AccessScope userAccess, HttpContext context);
}
