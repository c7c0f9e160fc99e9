/*
 * Hashes tokens into fixed-length strings and seeds the two base identity roles at startup.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;

namespace Galdetix.LightningEye.Server.Helpers;

public static class AuthUtils
{
    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters, so equal inputs
    /// give equal strings.
    /// </summary>
    public static string GetHashedToken(string input)
    {
        using var sha256 = SHA256.Create();
        
        var bytes = Encoding.UTF8.GetBytes(input);
        var hashed = sha256.ComputeHash(bytes);
        
        return Convert.ToHexString(hashed);
    }
    
    public static async Task EnsureRolesAsync(IServiceProvider serviceProvider)
    {
        // RoleManager comes from a fresh scope, so its scoped services are disposed when this
        // method returns.
        using var scope = serviceProvider.CreateScope();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();

        var roles = new[] { "ADMIN", "USER" };

        foreach (var role in roles)
        {
            if (!await roleManager.RoleExistsAsync(role))
            {
                await roleManager.CreateAsync(new IdentityRole(role));
            }
        }
    }
}
