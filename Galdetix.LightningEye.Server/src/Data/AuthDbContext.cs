/*
 * Configures the Entity Framework Core model for ASP.NET Core Identity users plus refresh tokens.
 * Each token belongs to one user and can point to the token that replaced it.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Galdetix.LightningEye.Server.Data.Entities;

namespace Galdetix.LightningEye.Server.Data;

public class
    AuthDbContext : IdentityDbContext<AppUserEntity>
{
    public AuthDbContext(DbContextOptions<AuthDbContext> options)
        : base(options)
    {
    }

    // ? expose refresh tokens
    public DbSet<RefreshTokenEntity> RefreshTokens => Set<RefreshTokenEntity>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs the Identity base configuration first so the user tables and keys exist before the
        // refresh token relationships refer to them.
        base.OnModelCreating(builder);

        builder.Entity<RefreshTokenEntity>(entity =>
        {
            entity.HasKey(r => r.Id);

            entity.Property(r => r.TokenHash)
                .IsRequired();

            entity.Property(r => r.UserId)
                .IsRequired();

            // Deleting a user also deletes all of that user's refresh tokens.
            entity.HasOne(r => r.UserEntity)
                .WithMany(u => u.RefreshTokens)
                .HasForeignKey(r => r.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            // This self-reference has no inverse collection. Deleting the replacing token clears
            // ReplacedByTokenId on the older token instead of deleting it.
            entity.HasOne(r => r.ReplacedByToken)
                .WithMany()
                .HasForeignKey(r => r.ReplacedByTokenId)
                .OnDelete(DeleteBehavior.SetNull);
        });
    }
}
