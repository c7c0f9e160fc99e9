/*
 * Removes machine-wide leftovers in a fixed order: local-machine certificates, stored credentials,
 * the tunnel service and its server-side registration, and runtime files beside the install. It
 * then removes the shared data folder and any parent folders left empty. Every step catches and
 * logs its own exceptions, so a failure in one step never stops the next. All output goes through
 * a single logger that is passed in as a delegate. The tunnel step must run before the data folder
 * is deleted, because it reads its settings file from inside that folder.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using Meziantou.Framework.Win32;

/// <summary>
/// Shape of tunnel-info.json. Defaults are empty strings, so a property missing from the file fails
/// the completeness check instead of staying null. System.Text.Json matches names case-sensitively
/// by default, so the file must spell SerialNumber, SecretCode and ApiBaseUrl exactly.
/// </summary>
record TunnelCleanupInfo
{
    public string SerialNumber { get; init; } = string.Empty;
    public string SecretCode { get; init; } = string.Empty;
    public string ApiBaseUrl { get; init; } = string.Empty;
}

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The log lives in the user's temp folder and is appended to across runs, never truncated.
        var logPath = Path.Combine(Path.GetTempPath(), "LightningEye.Cleanup.log");

        // Writes to the console first, then appends to the file. File errors are swallowed, so
        // logging never throws out of a cleanup step or out of the fatal handler. Timestamps are
        // in local time.
        void Log(string message)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            Console.WriteLine(line);
            try
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch
            {
            }
        }

        try
        {
            Log("=== Lightning Eye Cleanup Started ===");
            Log($"Log file: {logPath}");
            Log($"Running as: {Environment.UserName}");
            Log($"Is Admin: {IsAdministrator()}");

            // Order matters: DeactivateTunnelAsync reads tunnel-info.json from the data folder
            // deleted below, so it must run before that deletion.
            RemoveCertificates(Log);
            RemoveCredentials(Log);
            await DeactivateTunnelAsync(Log);
            CleanupProgramFilesResiduals(Log);

            var dataFolder = Path.Combine(
                CommonDataFolder,
                "Galdetix", "Lightning Eye");
            Log($"Removing data folder: {dataFolder}");
            // Deletion is recursive; if a file is locked, the call throws and is only logged,
            // which can leave a partly emptied folder.
            if (Directory.Exists(dataFolder))
            {
                try
                {
                    Directory.Delete(dataFolder, recursive: true);
                    Log("Data folder removed successfully.");
                }
                catch (Exception ex)
                {
                    Log($"Warning: Could not remove data folder: {ex.Message}");
                }
            }
            else
            {
                Log("Data folder does not exist, skipping.");
            }

            var galdetixParent = Path.Combine(
                CommonDataFolder,
                "Galdetix");
            // The parent is removed only when the data folder was its last entry; any other entry
            // keeps it.
            if (Directory.Exists(galdetixParent))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(galdetixParent).Any())
                    {
                        Directory.Delete(galdetixParent);
                        Log("Galdetix parent folder removed (was empty).");
                    }
                    else
                    {
                        Log("Galdetix parent folder not empty, keeping.");
                    }
                }
                catch (Exception ex)
                {
                    Log($"Warning: Could not check/remove Galdetix folder: {ex.Message}");
                }
            }

            // The Program Files folder of the same name is removed only when it has no entries
            // left.
            var programFilesGaldetix = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Galdetix");
            if (Directory.Exists(programFilesGaldetix))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(programFilesGaldetix).Any())
                    {
                        Directory.Delete(programFilesGaldetix);
                        Log("Program Files Galdetix folder removed (was empty).");
                    }
                }
                catch (Exception ex)
                {
                    Log($"Warning: Could not remove Program Files Galdetix folder: {ex.Message}");
                }
            }

            Log("=== Lightning Eye Cleanup Completed Successfully ===");
            return 0;
        }
        catch (Exception ex)
        {
            // The exit code is 0 here, as on success; this log line is the only record of the
            // fatal error.
            Log($"FATAL ERROR: {ex}");
            return 0;
        }
    }

    // Off Windows there is no machine-wide ProgramData: the folder the tool runs from stands in for it, as the empty
    // ProgramFiles path already makes it do for Program Files.
    private static string CommonDataFolder => OperatingSystem.IsWindows()
        ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Directory.GetCurrentDirectory();

    /// <summary>
    /// Scans the Personal (My) and Root stores of the local machine. It removes each certificate
    /// whose subject or issuer contains the marker text, ignoring case. A store that cannot be
    /// opened read-write is logged, and the next store is still tried.
    /// </summary>
    private static void RemoveCertificates(Action<string> log)
    {
        log("Removing Lightning Eye certificates...");

        var storeNames = new[]
        {
            System.Security.Cryptography.X509Certificates.StoreName.My,
            System.Security.Cryptography.X509Certificates.StoreName.Root
        };

        foreach (var storeName in storeNames)
        {
            try
            {
                log($"Opening certificate store: {storeName} (LocalMachine)");
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    storeName,
                    System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);

                // Matches are gathered into a list before any removal, so removing from the store
                // does not disturb the scan. A certificate issued by a matching issuer is removed
                // even when its own subject does not match.
                var certsToRemove = store.Certificates
                    .Where(c => c.Subject.Contains("LightningEye", StringComparison.OrdinalIgnoreCase) ||
                                c.Issuer.Contains("LightningEye", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                log($"Found {certsToRemove.Count} LightningEye certificate(s) in {storeName} store.");

                foreach (var cert in certsToRemove)
                {
                    try
                    {
                        log($"Removing certificate: Subject={cert.Subject}, Issuer={cert.Issuer}, Thumbprint={cert.Thumbprint}");
                        store.Remove(cert);
                        log("Certificate removed successfully.");
                    }
                    catch (Exception ex)
                    {
                        log($"Warning: Could not remove certificate {cert.Thumbprint}: {ex.Message}");
                    }
                }

                store.Close();
            }
            catch (Exception ex)
            {
                log($"Warning: Could not access {storeName} store: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Deletes a fixed list of credential targets. Each target is read first only so the log can
    /// tell a present entry from an absent one. A failure on one target does not skip the rest.
    /// </summary>
    private static void RemoveCredentials(Action<string> log)
    {
        log("Removing Lightning Eye credentials from Windows Credential Manager...");

        var credentialTargets = new[]
        {
            "lightning-eye:data:auth-db-target",
            "lightning-eye:data:app-db-target",
            "lightning-eye:mqtt:server-api-target",
            "lightning-eye:mqtt:serial-bridge-target",
            "LightningEye.AuthToken",
        };

        foreach (var target in credentialTargets)
        {
            try
            {
                var cred = CredentialManager.ReadCredential(target);
                if (cred != null)
                {
                    CredentialManager.DeleteCredential(target);
                    log($"Removed credential: {target}");
                }
                else
                {
                    log($"Credential not found: {target}");
                }
            }
            catch (Exception ex)
            {
                log($"Warning: Could not remove credential '{target}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Stops and deletes the tunnel service, then asks the server API to deactivate this device
    /// with a signed request. It then deletes the local tunnel-info.json whatever the API outcome.
    /// The three stages have separate handlers, so a failed service removal still lets the API call
    /// run.
    /// </summary>
    private static async Task DeactivateTunnelAsync(Action<string> log)
    {
        var tunnelInfoPath = Path.Combine(
            CommonDataFolder,
            "Galdetix", "Lightning Eye", "tunnel-info.json");

        log("Deactivating tunnel...");

        try
        {
            log("Stopping service LE_Tunnel...");
            var stopInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "stop LE_Tunnel",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Waits at most 10 seconds for each sc.exe call and ignores its exit code; the stop is
            // awaited before the delete is issued. If sc.exe cannot be started, the exception also
            // skips the delete call and is logged.
            Process.Start(stopInfo)?.WaitForExit(10000);

            log("Deleting service LE_Tunnel...");
            var deleteInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "delete LE_Tunnel",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(deleteInfo)?.WaitForExit(10000);

            log("Tunnel service removed.");
        }
        catch (Exception ex)
        {
            log($"Warning: Could not remove tunnel service: {ex.Message}");
        }

        try
        {
            if (!File.Exists(tunnelInfoPath))
            {
                log("No tunnel info file found, skipping API deactivation.");
                return;
            }

            log($"Reading tunnel info from {tunnelInfoPath}");
            var json = File.ReadAllText(tunnelInfoPath);
            var tunnelInfo = JsonSerializer.Deserialize<TunnelCleanupInfo>(json);

            // All three values are required. A missing file, a JSON null or any empty field ends
            // the API stage, but the file is still deleted in the last stage.
            if (tunnelInfo is null ||
                string.IsNullOrEmpty(tunnelInfo.SerialNumber) ||
                string.IsNullOrEmpty(tunnelInfo.SecretCode) ||
                string.IsNullOrEmpty(tunnelInfo.ApiBaseUrl))
            {
                log("Incomplete tunnel info in file, skipping API deactivation.");
                return;
            }

            log($"Found tunnel info: Serial={tunnelInfo.SerialNumber}, API={tunnelInfo.ApiBaseUrl}");

            // The request is bound to the current Unix time in seconds and to a fresh 16-byte
            // nonce, written as 32 lowercase hex characters. Both are sent in the body alongside
            // the hash.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = Convert.ToHexString(
                    System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
                .ToLowerInvariant();
            var hash = DeactivationSignature.Sign(
                tunnelInfo.SerialNumber, tunnelInfo.SecretCode, timestamp, nonce);

            log("Calling tunnel deactivation API...");
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            // Body example: {"serial_number":"A1","hash":"<64 hex>","timestamp":42,"nonce":"<32
            // hex>"}; the property names come from the anonymous type as written.
            var content = new StringContent(
                JsonSerializer.Serialize(
                    new { serial_number = tunnelInfo.SerialNumber, hash, timestamp, nonce }),
                System.Text.Encoding.UTF8,
                "application/json");

            // The 30-second client timeout applies to each of the up to two posts separately.
            var response = await httpClient.PostAsync(
                $"{tunnelInfo.ApiBaseUrl}/tunnels/deactivate", content);

            // Only a 401 triggers a single retry, using the SHA-256 form built from serial, secret
            // and today's UTC date; other failure codes go straight to the warning below. The
            // first response is disposed before the variable is reused.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                log("Signed request rejected; retrying with the old daily hash for an older TunnelAPI.");
                var legacyHash = DeactivationSignature.ComputeLegacy(
                    tunnelInfo.SerialNumber, tunnelInfo.SecretCode, DateTime.UtcNow.Date);
                var retryRequest = new { serial_number = tunnelInfo.SerialNumber, hash = legacyHash, timestamp = 0L, nonce = "" };
                response.Dispose();
                response = await httpClient.PostAsync(
                    $"{tunnelInfo.ApiBaseUrl}/tunnels/deactivate",
                    new StringContent(JsonSerializer.Serialize(retryRequest),
                        System.Text.Encoding.UTF8, "application/json"));
            }

            // Checks whichever response came last, which is the retry's if one was made.
            if (response.IsSuccessStatusCode)
            {
                log("Tunnel deactivated successfully via API.");
            }
            else
            {
                log($"Warning: API returned status {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            log($"Warning: Could not deactivate tunnel via API: {ex.Message}");
        }

        try
        {
            // Runs after the API attempt even when it failed, so the secret is not left on disk; a
            // later run then finds no file and skips deactivation.
            if (File.Exists(tunnelInfoPath))
            {
                File.Delete(tunnelInfoPath);
                log("Tunnel info file cleaned up.");
            }
        }
        catch (Exception ex)
        {
            log($"Warning: Could not clean up tunnel info file: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the top-level files in a ServerApp\External folder that sits beside the folder
    /// holding this executable. It then prunes External and ServerApp if they end up empty.
    /// Subfolders are not descended into, so any subfolder keeps External in place.
    /// </summary>
    private static void CleanupProgramFilesResiduals(Action<string> log)
    {
        log("Removing runtime-generated files from ProgramFiles...");
        try
        {
            // ProcessPath names the executable file, and its directory is taken. The fallback
            // BaseDirectory ends with a separator, so GetDirectoryName yields that same folder.
            // Example: a tool at X\Cleanup\tool.exe gives X\Cleanup, and External resolves to
            // X\ServerApp\External.
            var serverFolder = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory);
            if (string.IsNullOrEmpty(serverFolder))
            {
                log("Could not determine server folder path.");
                return;
            }

            log($"Server folder: {serverFolder}");

            var externalFolder = Path.GetFullPath(Path.Combine(serverFolder, "..", "ServerApp", "External"));
            log($"External folder path: {externalFolder}");

            if (Directory.Exists(externalFolder))
            {
                foreach (var file in Directory.GetFiles(externalFolder))
                {
                    try
                    {
                        var attrs = File.GetAttributes(file);
                        // The hidden flag is cleared before deleting, and the file's other
                        // attributes are kept.
                        if ((attrs & FileAttributes.Hidden) == FileAttributes.Hidden)
                        {
                            File.SetAttributes(file, attrs & ~FileAttributes.Hidden);
                        }
                        File.Delete(file);
                        log($"Deleted: {file}");
                    }
                    catch (Exception ex)
                    {
                        log($"Warning: Could not delete {file}: {ex.Message}");
                    }
                }

                try
                {
                    if (!Directory.EnumerateFileSystemEntries(externalFolder).Any())
                    {
                        Directory.Delete(externalFolder);
                        log("External folder removed.");
                    }
                }
                catch (Exception ex)
                {
                    log($"Warning: Could not remove External folder: {ex.Message}");
                }
            }
            else
            {
                log("External folder does not exist.");
            }

            var serverAppFolder = Path.GetFullPath(
                Path.Combine(serverFolder, "..", "ServerApp"));
            if (Directory.Exists(serverAppFolder))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(serverAppFolder).Any())
                    {
                        Directory.Delete(serverAppFolder);
                        log("ServerApp folder removed (was empty).");
                    }
                }
                catch (Exception ex)
                {
                    log($"Warning: Could not remove ServerApp folder: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            log($"Warning: Error cleaning ProgramFiles residuals: {ex.Message}");
        }
    }

    /// <summary>
    /// Used only for the startup log line. Any failure, including on platforms where Windows
    /// identities are unsupported, reports false rather than throwing.
    /// </summary>
    internal static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
