/*
 * Brings both databases up to date at startup and seeds default roles and users.
 * InitializeDatabaseAsync applies pending EF Core migrations to the auth database and then to the
 * app database. It calls the seeder only afterwards, because seeding needs the migrated tables.
 * Roles are seeded before users so that the role assignments in EnsureUsersAsync find their roles.
 * Any failure is logged and rethrown to the awaiting caller.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Galdetix.LightningEye.Server.Data;
using Galdetix.LightningEye.Server.Data.Entities;

namespace Galdetix.LightningEye.Server.Helpers;

public static class DatabaseInitializer
{
    public static async Task InitializeDatabaseAsync(this WebApplication app)
    {
        using var scope = app.Services.CreateScope();

        var services = scope.ServiceProvider;
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("DatabaseInitializer");

        try
        {
            var authDb = services.GetRequiredService<AuthDbContext>();
            var appDb  = services.GetRequiredService<AppDbContext>();

            await authDb.Database.MigrateAsync();
            await appDb.Database.MigrateAsync();
            
            // Seeding runs only when the table is empty. A database that already has any role or
            // user is left as it is, even if a default one is missing.
            if (!await authDb.Roles.AnyAsync())
                await DatabaseSeeder.EnsureRolesAsync(services, logger);
            
            if (!await authDb.Users.AnyAsync())
                await DatabaseSeeder.EnsureUsersAsync(services, logger);

            logger.LogInformation("Databases have been created successfully.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while initializing the database.");
            throw;
        }
    }
}

public static class DatabaseSeeder
{
    public static async Task EnsureRolesAsync(IServiceProvider serviceProvider, ILogger logger)
    {
        using var scope = serviceProvider.CreateScope();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();

        // Each name is checked before it is created, so repeated runs create no duplicates.
        var roles = Shared.Models.Roles.GetAllRoles();

        foreach (var role in roles)
        {
            if (!await  roleManager.RoleExistsAsync(role))
            {
                await roleManager.CreateAsync(new IdentityRole(role));
                logger.LogInformation("{Role} role has been created", role);
            }
        }
    }

    /// <summary>
    /// Creates two default accounts if they are absent: one in the ADMIN role and one in the USER
    /// role. Each is marked IsDefault, limited to local access and has its e-mail pre-confirmed.
    /// Each is looked up by name first, so reruns do not duplicate it.
    /// </summary>
    public static async Task EnsureUsersAsync(IServiceProvider serviceProvider, ILogger logger)
    {
        using var scope = serviceProvider.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUserEntity>>();
        
        const string adminUsername = "Admin";
        var adminUser = await userManager.FindByNameAsync(adminUsername);
        if (adminUser == null)
        {
            adminUser = new AppUserEntity
            {
                UserName = adminUsername,
                EmailConfirmed = true,
                CreatedAtUtc = DateTime.UtcNow,
                Active = true,
                Access = Shared.Models.AccessScope.Local,
                IsDefault = true,
            };
                
            var result = await userManager.CreateAsync(adminUser, "admin");
            // CreateAsync can fail, for example when the password does not meet the configured
            // Identity password rules. In that case the errors are logged, no exception is thrown
            // and no role is assigned.
            if (result.Succeeded)
            {
                await userManager.AddToRoleAsync(adminUser, "ADMIN");
                logger.LogInformation("{Admin} user has been created", adminUsername);
            }
            else
            {
                logger.LogError($"Error creating the admin user: {string.Join(", ", result.Errors.Select(e => e.Description))}");
            }
        }

        const string userUsername = "Local";
        var user = await userManager.FindByNameAsync(userUsername);
        if (user == null)
        {
            user = new AppUserEntity
            {
                UserName = userUsername,
                EmailConfirmed = true,
                CreatedAtUtc = DateTime.UtcNow,
                Active = true,
                Access = Shared.Models.AccessScope.Local,
                IsDefault = true,
            };
                
            var result = await userManager.CreateAsync(user, "local");
            if (result.Succeeded)
            {
                await userManager.AddToRoleAsync(user, "USER");
                logger.LogInformation("{User} user has been created", userUsername);
            }
            else
            {
                logger.LogError($"Error creating the user user: {string.Join(", ", result.Errors.Select(e => e.Description))}");
            }
        }
    }
}
