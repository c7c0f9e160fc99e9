/*
 * Wraps Windows Credential Manager to store, read, delete and check username and password pairs
 * under a target name, and also generates random secrets. Every Credential Manager call first
 * checks that the process runs on Windows at or above a minimum version. Failures are reported
 * instead of thrown: as booleans for save, delete and verify, and as a three-way SecretLoadResult
 * for loading. Exceptions from the library are caught, and only their message is logged.
 */
using System.Security.Cryptography;
using Meziantou.Framework.Win32;

namespace Galdetix.LightningEye.Server.Helpers;

public static class SecretHelper
{
    public static string GenerateSecret()
    {
        // 32 random bytes from the cryptographic generator encode to 44 Base64 characters,
        // including one trailing padding character.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    }

    public static bool SaveSecret(string target, string username, string password, ILogger logger)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                logger.LogWarning("Credential Manager is only supported on Windows.");
                return false;
            }

            if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600, 0))
            {
                logger.LogWarning("Windows version too old");
                return false;
            }

            // slightly weaker, but persisted across reboots
            CredentialManager.WriteCredential(target, username, password, CredentialPersistence.LocalMachine);
            logger.LogInformation("{Target} credential has been created", target);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError("Error creating {Target} credential: {Message}", target, ex.Message);
            return false;
        }
    }

    public static bool DeleteSecret(string target, ILogger logger)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                logger.LogWarning("Credential Manager is only supported on Windows.");
                return false;
            }

            if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600, 0))
            {
                logger.LogWarning("Windows version too old");
                return false;
            }

            CredentialManager.DeleteCredential(target);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError("Error deleting {Target} credential: {Message}", target, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// NotFound and Error both map to false here. Callers that need to tell a missing credential
    /// from a failure use LoadSecret.
    /// </summary>
    public static bool TryLoadSecret(string target, ILogger logger, out (string Username, string Password) credential)
    {
        return LoadSecret(target, logger, out credential) == SecretLoadResult.Found;
    }

    public static SecretLoadResult LoadSecret(string target, ILogger logger, out (string Username, string Password) credential)
    {
        // The out value is set before any early return, so callers always get a pair, which is
        // empty when nothing was loaded.
        credential = (string.Empty, string.Empty);

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                logger.LogWarning("Credential Manager is only supported on Windows.");
                return SecretLoadResult.Error;
            }

            if (!OperatingSystem.IsWindowsVersionAtLeast(5, 1, 2600, 0))
            {
                logger.LogWarning("Windows version too old");
                return SecretLoadResult.Error;
            }

            var credentials = CredentialManager.ReadCredential(target);
            if (credentials == null)
            {
                logger.LogInformation("{Target} credential doesn't exist", target);
                return SecretLoadResult.NotFound;
            }

            // A null username or password in the stored credential becomes an empty string.
            credential = (credentials.UserName ?? string.Empty, credentials.Password ?? string.Empty);
            return SecretLoadResult.Found;
        }
        catch (Exception ex)
        {
            logger.LogError("Error loading {Target} credential: {Message}", target, ex.Message);
            return SecretLoadResult.Error;
        }
    }

    public static bool VerifySecret(string target, string username, string password, ILogger logger)
    {
        // A credential that cannot be loaded, whether it is missing or an error occurred, makes
        // verification return false rather than throw.
        if (!TryLoadSecret(target, logger, out var credentials))
        {
            logger.LogInformation("It was not possible to load secret for target: {Target}, and user: {Username}", target, username);
            return false;
        }
        
        // Both fields must match exactly, using ordinal, case-sensitive string equality.
        return username == credentials.Username && password == credentials.Password;
    }
}
