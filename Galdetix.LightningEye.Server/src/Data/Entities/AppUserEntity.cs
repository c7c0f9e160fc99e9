/*
 * Extends the Identity user with an access scope, creation time, active and default flags, and the
 * user's refresh tokens.
 */
using Microsoft.AspNetCore.Identity;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Entities;

public class AppUserEntity : IdentityUser
{
	public AccessScope Access { get; set; }
	public DateTime CreatedAtUtc { get; set; }
	public bool Active { get; set; }
	public bool IsDefault { get; set; }
	public ICollection<RefreshTokenEntity> RefreshTokens { get; set; } = new List<RefreshTokenEntity>();
}
