namespace Galdetix.LightningEye.ClientApp.Enums;

/// <summary>
/// Outcome of a sign-in attempt, as the login screen shows it.
/// </summary>
public enum LoginResult
{
    Success,
    InvalidCredentials,
    AccessDenied,
    NetworkError,
    ServerError,
    UnknownError
}
