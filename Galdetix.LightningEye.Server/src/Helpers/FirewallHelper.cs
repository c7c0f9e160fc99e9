/*
 * Opens the server's HTTPS port in the Windows firewall by running netsh. Any existing rule with
 * the fixed name is deleted, and then an inbound TCP allow rule for the given port is added for
 * all profiles. Non-Windows systems skip this step. Failures inside the netsh steps only produce
 * warnings rather than exceptions.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Galdetix.LightningEye.Server.Helpers;

public static class FirewallHelper
{
    private const string ApiRuleName = "Lightning Eye Server API";

    public static void EnsureApiFirewallRule(this WebApplication app, int port)
    {
        using var scope = app.Services.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("FirewallHelper");

        if (!OperatingSystem.IsWindows())
        {
            logger.LogDebug("Firewall configuration is only supported on Windows");
            return;
        }

        // The delete's exit code is ignored because it is nonzero when no rule exists. Deleting
        // first keeps reruns from stacking duplicate rules under the same name.
        try
        {
            // Delete old rule if it exists
            RunNetsh($"advfirewall firewall delete rule name=\"{ApiRuleName}\"", logger);

            // Add inbound TCP rule for the HTTPS API
            var exitCode = RunNetsh(
                $"advfirewall firewall add rule name=\"{ApiRuleName}\" " +
                $"description=\"Allows HTTPS connections to Lightning Eye Server API\" " +
                $"dir=in action=allow protocol=tcp localport={port} profile=any",
                logger);

            if (exitCode == 0)
            {
                logger.LogInformation("Firewall rule configured: {RuleName} on port {Port}/tcp", ApiRuleName, port);
            }
            else
            {
                logger.LogWarning("Failed to configure firewall rule: {RuleName} (exit code: {ExitCode})", ApiRuleName, exitCode);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to configure firewall rule: {RuleName}", ApiRuleName);
        }
    }

    private static int RunNetsh(string args, ILogger logger)
    {
        logger.LogDebug("Running: netsh {Args}", args);

        var psi = new ProcessStartInfo("netsh", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = Process.Start(psi);
        if (process == null)
        {
            logger.LogWarning("Failed to start netsh process");
            return -1;
        }

        // Waits at most 10 seconds. If netsh is still running, reading ExitCode throws, and the
        // caller's catch turns that into a warning.
        process.WaitForExit(10000);

        return process.ExitCode;
    }
}
