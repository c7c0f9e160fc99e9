/*
 * Stores users, roles and refresh tokens, using ASP.NET Core Identity's UserManager for account
 * and role changes and the EF Core context for queries and bulk updates. Creating and updating
 * users run inside a database transaction, so the password, role and token revocation steps commit
 * together or not at all. UpdateUserAsync decides from what changed whether to revoke every
 * refresh token or all but the caller's, and reports that decision on its result. Refresh tokens
 * are read untracked and written back by attaching only the revoke and rotation columns.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

public class AuthStore : IAuthStore
{
    private readonly AuthDbContext _dbContext;
    private readonly UserManager<AppUserEntity> _userManager;

    public AuthStore(AuthDbContext dbContext, UserManager<AppUserEntity> userManager)
    {
        _dbContext = dbContext;
        _userManager = userManager;
    }

    public async Task<AppUser?> GetUserByIdAsync(string userId, CancellationToken ct = default)
    {
        // A missing id yields null rather than a failure; the role-aware ToModelAsync is used
        // because it is handed the UserManager.
        var user = await _userManager.FindByIdAsync(userId);
        return user is null ? null : await UserMapper.ToModelAsync(user, _userManager);
    }

    public async Task<IEnumerable<AppUser>> GetUsersAsync(CancellationToken ct = default)
    {
        // Loads all users in one untracked query and attaches their roles with a second query,
        // instead of one role lookup per user.
        var users = await _dbContext.Users.AsNoTracking()
            .Select(u => UserMapper.ToModel(u))
            .ToListAsync(ct);

        // With no users the role query is skipped, since there are no ids to match.
        if (users.Count == 0) return users;

        var userIds = users.Select(u => u.Id).ToArray();
        // The userIds.Contains filter limits the join to users loaded above, so each user's role
        // names come back as one row per assignment.
        var userRoles = await (from ur in _dbContext.UserRoles.AsNoTracking()
            join r in _dbContext.Roles.AsNoTracking() on ur.RoleId equals r.Id
            where userIds.Contains(ur.UserId)
            select new { ur.UserId, r.Name }).ToListAsync(ct);

        // Rows whose role name is null are dropped, and Distinct keeps a role listed once per user
        // even if it appears twice.
        var rolesByUser = userRoles
            .Where(x => x.Name is not null)
            .GroupBy(x => x.UserId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Name!).Distinct().ToList());

        foreach (var app in users)
        {
            // Users with no role rows keep whatever Roles value ToModel gave them.
            if (rolesByUser.TryGetValue(app.Id, out var roles))
                app.Roles = roles;
        }

        return users;
    }

    public async Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Username))
            return IdentityOperationResult<AppUser>.Failed([ new IdentityError { Code = "UsernameEmpty", Description = "Username is required." } ]);
        if (string.IsNullOrWhiteSpace(request.Password))
            return IdentityOperationResult<AppUser>.Failed([ new IdentityError { Code = "PasswordEmpty", Description = "Password is required." } ]);

        var requestedRole = request.Role?.Trim();
        // The role is trimmed first, so " Admin " is checked as "Admin"; an empty or unknown role
        // fails before any database work starts.
        if (string.IsNullOrEmpty(requestedRole) || !Roles.GetAllRoles().Contains(requestedRole))
            return IdentityOperationResult<AppUser>.Failed([ new IdentityError { Code = "InvalidRole", Description = "Role is invalid." } ]);

        // A failed Identity call returns before CommitAsync, and disposing an uncommitted
        // transaction rolls it back, so a user is never left saved without a role.
        await using var tx = await _dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            var user = new AppUserEntity
            {
                UserName = request.Username,
                Active = true,
                Access = request.AccessScope,
                CreatedAtUtc = DateTime.UtcNow
            };

            var create = await _userManager.CreateAsync(user, request.Password);
            if (!create.Succeeded)
                return IdentityOperationResult<AppUser>.Failed(create.Errors);

            var addRole = await _userManager.AddToRoleAsync(user, requestedRole);
            if (!addRole.Succeeded)
                return IdentityOperationResult<AppUser>.Failed(addRole.Errors);

            await tx.CommitAsync(ct);

            // Mapping happens after the commit, so the returned model reflects the stored user and
            // its role.
            var model = await UserMapper.ToModelAsync(user, _userManager);
            return IdentityOperationResult<AppUser>.Success(model);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<IdentityOperationResult<AppUser>> UpdateUserAsync(
        string userId, UpdateUserRequest request, bool isAdmin, bool isEditingSelf,
        int? currentRefreshTokenId = null, CancellationToken ct = default)
    {
        var roleChanged = false;

        // Every early return below skips CommitAsync, so the transaction's disposal rolls back any
        // username, role or property change already made.
        await using var tx = await _dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            var user = await _userManager.FindByIdAsync(userId);
            if (user is null)
                return IdentityOperationResult<AppUser>.Failed([ new IdentityError { Code = "UserNotFound", Description = "User does not exist." } ]);

            // Update username
            if (!string.IsNullOrWhiteSpace(request.Username))
            {
                var nameResult = await _userManager.SetUserNameAsync(user, request.Username);
                if (!nameResult.Succeeded)
                    return IdentityOperationResult<AppUser>.Failed(nameResult.Errors);
            }

            // Computed before the access scope is assigned below; afterwards the comparison would
            // always be equal. Sending the scope the user already has counts as no change.
            var accessScopeChanged = isAdmin
                && request.AccessScope.HasValue
                && request.AccessScope.Value != user.Access;

            // Update role & access scope (Admin only)
            if (isAdmin)
            {
                if (request.AccessScope.HasValue)
                    user.Access = request.AccessScope.Value;

                if (!string.IsNullOrEmpty(request.Role))
                {
                    // Enforce single role assignment
                    var requestedRole = request.Role?.Trim();
                    if (!string.IsNullOrEmpty(requestedRole) && !Roles.GetAllRoles().Contains(requestedRole))
                        return IdentityOperationResult<AppUser>.Failed([ new IdentityError { Code = "InvalidRole", Description = "Role is invalid." } ]);

                    var currentRoles = await _userManager.GetRolesAsync(user);
                    var currentRole = currentRoles.FirstOrDefault();
                    // Only the first current role is compared; if it differs, it is removed before
                    // the requested one is added, leaving one role per user.
                    if (currentRole != requestedRole)
                    {
                        roleChanged = true;
                        if (!string.IsNullOrEmpty(currentRole))
                        {
                            var removeRole = await _userManager.RemoveFromRoleAsync(user, currentRole);
                            if (!removeRole.Succeeded)
                                return IdentityOperationResult<AppUser>.Failed(removeRole.Errors);
                        }
                        if (!string.IsNullOrEmpty(requestedRole))
                        {
                            var addRole = await _userManager.AddToRoleAsync(user, requestedRole);
                            if (!addRole.Succeeded)
                                return IdentityOperationResult<AppUser>.Failed(addRole.Errors);
                        }
                    }
                }
            }

            // Persist the user property changes above before any password change.
            var updateResult = await _userManager.UpdateAsync(user);
            // Runs even when nothing changed, so the username and access scope set earlier are
            // saved before any password step.
            if (!updateResult.Succeeded)
                return IdentityOperationResult<AppUser>.Failed(updateResult.Errors);
            
            // Update password (self-change uses change-password flow, admin uses reset)
            if (!string.IsNullOrWhiteSpace(request.Password))
            {
                // A user changing their own password must supply the current one, which
                // ChangePasswordAsync checks; admins editing others use the reset path instead.
                if (isEditingSelf && string.IsNullOrEmpty(request.CurrentPassword))
                {
                    return IdentityOperationResult<AppUser>.Failed([ new IdentityError { Code = "CurrentPasswordMissing", Description = "The current password is required." } ]);
                }

                if (isEditingSelf)
                {
                    var pwdResult = await _userManager.ChangePasswordAsync(user, request.CurrentPassword!, request.Password);
                    if (!pwdResult.Succeeded)
                        return IdentityOperationResult<AppUser>.Failed(pwdResult.Errors);
                }
                else
                {
                    // The reset token is generated and used at once, which lets an admin set a
                    // password without knowing the old one.
                    var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
                    var resetResult = await _userManager.ResetPasswordAsync(user, resetToken, request.Password);
                    if (!resetResult.Succeeded)
                        return IdentityOperationResult<AppUser>.Failed(resetResult.Errors);
                }

                // Invalidate existing JWT tokens and refresh tokens when password changes
                await _userManager.UpdateSecurityStampAsync(user);
            }

            var passwordChanged = !string.IsNullOrWhiteSpace(request.Password);

            // What gets revoked:
            //   - a role/access change, or an admin reset of another user          -> all sessions
            //   - your own password change                                           -> all BUT this session
            // Own-password-change semantics: the device that made the change stays signed in.
            var revokeAll = accessScopeChanged || roleChanged || (passwordChanged && !isEditingSelf);
            var revokeOthers = !revokeAll && passwordChanged && isEditingSelf;
            // Only the self-change case keeps a token; if currentRefreshTokenId is null there,
            // every token is revoked.
            var keptRefreshTokenId = revokeOthers ? currentRefreshTokenId : null;

            // Revocation runs on the same context, so it joins the open transaction and is undone
            // if the commit never happens.
            if (revokeAll || revokeOthers)
                await RevokeAllRefreshTokensAsync(userId, keptRefreshTokenId, ct);

            await tx.CommitAsync(ct);

            var model = await UserMapper.ToModelAsync(user, _userManager);
            // The with expression copies the success result, adding whether sessions were revoked
            // and which token, if any, stayed valid.
            return IdentityOperationResult<AppUser>.Success(model) with
            {
                SessionsRevoked = revokeAll || revokeOthers,
                KeptRefreshTokenId = keptRefreshTokenId
            };
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }
 
    public async Task<RefreshTokenEntity?> GetRefreshTokenByTokenAsync(string token, CancellationToken ct = default)
    {
        // Matches the given string against the TokenHash column exactly; the entity comes back
        // untracked, which lets UpdateRefreshTokenAsync attach it later.
        return await _dbContext.RefreshTokens.AsNoTracking()
            .FirstOrDefaultAsync(rt => rt.TokenHash == token, ct);
    }
 
    public async Task AddRefreshTokenAsync(RefreshTokenEntity refreshToken, CancellationToken ct = default)
    {
        _dbContext.RefreshTokens.Add(refreshToken);
        await _dbContext.SaveChangesAsync(ct);
    }
 
    public async Task UpdateRefreshTokenAsync(RefreshTokenEntity refreshToken, CancellationToken ct = default)
    {
        // Attach the entity and mark only the revoke/rotation fields as modified.
        _dbContext.Attach(refreshToken);
        // Only IsRevoked and ReplacedByTokenId go into the UPDATE, so other changes on the passed
        // entity are not written.
        _dbContext.Entry(refreshToken).Property(x => x.IsRevoked).IsModified = true;
        _dbContext.Entry(refreshToken).Property(x => x.ReplacedByTokenId).IsModified = true;
        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task RevokeAllRefreshTokensAsync(string userId, int? exceptRefreshTokenId = null, CancellationToken ct = default)
    {
        // ExecuteUpdateAsync sends a single UPDATE without loading rows or using the change
        // tracker; already revoked tokens are skipped, and a null exceptRefreshTokenId revokes all
        // of the user's tokens.
        await _dbContext.RefreshTokens
            .Where(rt => rt.UserId == userId
                         && !rt.IsRevoked
                         && (exceptRefreshTokenId == null || rt.Id != exceptRefreshTokenId))
            .ExecuteUpdateAsync(s => s.SetProperty(rt => rt.IsRevoked, true), ct);
    }
}
