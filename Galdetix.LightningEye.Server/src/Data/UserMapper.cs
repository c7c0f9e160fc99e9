using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Models;
using Microsoft.AspNetCore.Identity;

namespace Galdetix.LightningEye.Server.Data;

/// <summary>
/// Converts user entities to the shared API model and applies edits back.
/// </summary>
public static class UserMapper
{
    /// <summary>
    /// Maps AppUserEntity to the API model.
    /// Roles are loaded later by service layer.
    /// </summary>
    public static AppUser ToModel(this AppUserEntity user)
    {
        // Roles is always empty here; use ToModelAsync when callers need roles filled.
        return new AppUser
        {
            Id = user.Id,
            Username = user.UserName ?? string.Empty,
            Access = user.Access,
            CreatedAt = new(DateTime.SpecifyKind(user.CreatedAtUtc, DateTimeKind.Utc)),
            Active = user.Active,
            IsDefault = user.IsDefault,
            Roles = []
        };
    }

    /// <summary>
    /// Maps AppUserEntity to the API model with roles populated.
    /// </summary>
    public static async Task<AppUser> ToModelAsync(
        this AppUserEntity user,
        UserManager<AppUserEntity> userManager)
    {
        // Queries the role store through UserManager, so this costs a round trip per user.
        var roles = await userManager.GetRolesAsync(user);

        return new AppUser
        {
            Id = user.Id,
            Username = user.UserName ?? string.Empty,
            Access = user.Access,
            CreatedAt = new(DateTime.SpecifyKind(user.CreatedAtUtc, DateTimeKind.Utc)),
            Active = user.Active,
            IsDefault = user.IsDefault,
            Roles = roles.ToList()
        };
    }

    /// <summary>
    /// Applies allowed updates from model to entity.
    /// </summary>
    public static void UpdateFromModel(
        this AppUserEntity user,
        AppUser model)
    {
        // Only the user name is copied back; access, active, default flag and roles in the model
        // are ignored.
        user.UserName = model.Username;
    }
}
