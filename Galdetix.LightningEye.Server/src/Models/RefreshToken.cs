using System.Text.Json.Serialization;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Represents a refresh token that can be used to obtain new access tokens
/// without requiring user credentials.
/// </summary>
public class RefreshToken
{
    /// <summary>
    /// Unique identifier for the refresh token record.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Hash of the refresh token string.
    /// </summary>
    public string TokenHash { get; set; } = null!;

    /// <summary>
    /// The actual refresh token string.
    /// </summary>
    [JsonIgnore]
    public string Token { get; set; } = null!;

    /// <summary>
    /// When this refresh token was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// When this refresh token expires.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Whether this refresh token has been revoked.
    /// Revoked tokens cannot be used even if not expired.
    /// </summary>
    public bool IsRevoked { get; set; }

    /// <summary>
    /// The ID of the user this refresh token belongs to.
    /// </summary>
    public string UserId { get; set; } = null!;

    /// <summary>
    /// The ID of the refresh token that replaced this one (for rotation tracking).
    /// </summary>
    public int? ReplacedByTokenId { get; set; }

    /// <summary>
    /// Indicates whether this refresh token has passed its expiry time.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt;

    /// <summary>
    /// Indicates whether this refresh token can be used.
    /// </summary>
    public bool CanBeUsed => !IsRevoked && !IsExpired;

    /// <summary>
    /// Marks this refresh token as revoked.
    /// </summary>
    public void Revoke(int? replacedById = null)
    {
        // Revoking clears ReplacedByTokenId whenever no id is given, so a second Revoke() call
        // drops an earlier replacement link.
        IsRevoked = true;
        // A non-null id points to the token that replaced this one during rotation; null means the
        // token was revoked without a replacement.
        ReplacedByTokenId = replacedById;
    }
}
