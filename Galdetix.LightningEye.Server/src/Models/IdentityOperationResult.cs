using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Identity;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Represents the result of an identity operation that either succeeds with a value or fails with errors.
/// </summary>
/// <typeparam name="T">The type of the success value.</typeparam>
public record IdentityOperationResult<T>(bool Succeeded, T? Value, IEnumerable<IdentityError> Errors)
{
    /// <summary>
    /// Indicates whether all refresh tokens were revoked as a result of this operation.
    /// </summary>
    public bool SessionsRevoked { get; init; }

    /// <summary>
    /// The ID of the refresh token that was kept (the one used for the current session).
    /// </summary>
    public int? KeptRefreshTokenId { get; init; }

    /// <summary>
    /// Creates a successful result with the given value.
    /// </summary>
    public static IdentityOperationResult<T> Success(T value) =>
        new(true, value, []);

    /// <summary>
    /// Creates a failed result with the given errors.
    /// </summary>
    public static IdentityOperationResult<T> Failed(IEnumerable<IdentityError> errors) =>
        new(false, default, errors);

}
