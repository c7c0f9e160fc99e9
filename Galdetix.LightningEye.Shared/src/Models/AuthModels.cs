namespace Galdetix.LightningEye.Shared.Models;

public record LoginRequest(string Username, string Password)
{
    /// <summary>
    /// Connection scope of the HTTPS, HTTP and named pipe transports.
    /// </summary>
    public const string ConnectionScopeHost = "host";
}

/// <summary>
/// Answer to a login or a token refresh.
/// </summary>
public record LoginResponse(AuthToken Token, AppUser User);

public record AuthToken(
    string AccessToken,
    DateTimeOffset AccessTokenExpirationDate,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpirationDate);

public record RefreshTokenRequest(string RefreshToken);

public record CreateUserRequest(
    string Username,
    string Password,
    string PasswordConfirmation,
    string Role,
    AccessScope AccessScope);

/// <summary>
/// Null fields are left unchanged; Role and AccessScope are applied only for an admin, and
/// CurrentPassword is needed when users change their own password.
/// </summary>
public record UpdateUserRequest(
    string Username,
    string? Password,
    string? PasswordConfirmation,
    string? CurrentPassword,
    string? Role = null,
    AccessScope? AccessScope = null);
