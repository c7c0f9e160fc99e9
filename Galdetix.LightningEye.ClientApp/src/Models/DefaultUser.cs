/*
 * Builds a client-side copy of a shared user record and adds a flag for the current user.
 */
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.ClientApp.Models;

public class DefaultUser : AppUser
{
    public bool IsCurrent { get; set; }

    public DefaultUser(AppUser user)
    {
        Id = user.Id;
        Username = user.Username;
        Access = user.Access;
        CreatedAt = user.CreatedAt;
        Active = user.Active;
        IsDefault = user.IsDefault;
        Roles = user.Roles;
    }
}
