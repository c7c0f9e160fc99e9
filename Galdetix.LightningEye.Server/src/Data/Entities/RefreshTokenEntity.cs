/*
 * Stores a refresh token by its hash, with lifetime, revocation state, owner, and an optional link
 * to the token that replaced it.
 */
namespace Galdetix.LightningEye.Server.Data.Entities;

public class RefreshTokenEntity
{
	public int Id { get; set; }
	public string TokenHash { get; set; }
	public DateTime CreatedAtUtc { get; set; }
	public DateTime ExpiresAtUtc { get; set; }
	public bool IsRevoked { get; set; }
	public string UserId { get; set; }
	public AppUserEntity UserEntity { get; set; }
	public int? ReplacedByTokenId { get; set; }
	public RefreshTokenEntity ReplacedByToken { get; set; }
}
