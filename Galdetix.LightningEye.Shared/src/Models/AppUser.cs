namespace Galdetix.LightningEye.Shared.Models;

/// <summary>
/// A user as the API returns it; Roles holds one of the role names of the Roles class.
/// </summary>
public class AppUser
{
    public string Id { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public AccessScope Access { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public bool Active { get; set; }

    /// <summary>
    /// Set for the accounts the server seeds at first start.
    /// </summary>
    public bool IsDefault { get; set; }

    public List<string> Roles { get; set; } = [];
}

/// <summary>
/// Where a user may connect from: Local only on the local network, Plant also remotely.
/// </summary>
public enum AccessScope
{
    Local = 0,
    Plant = 1
}

public static class AccessScopeExtensions
{
    /// <summary>
    /// The "Access" claim values of a scope; they are compared with the connection scope, "local"
    /// or "remote".
    /// </summary>
    public static string[] ToClaimScopes(this AccessScope scope) => scope switch
    {
        AccessScope.Plant => ["local", "remote"],
        _ => ["local"]
    };
}

/// <summary>
/// Role names of the identity store.
/// </summary>
public static class Roles
{
    public static string[] GetAllRoles() => ["ADMIN", "USER"];
}
