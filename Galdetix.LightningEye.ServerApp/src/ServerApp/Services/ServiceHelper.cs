/*
 * Wraps sc.exe to query, create, start, stop and delete Windows services. Each command goes
 * through RunAsync, which either throws or, when errors are ignored, logs and returns false. Start
 * and stop can then poll the STATE line every half second for up to 30 seconds until the wanted
 * state shows.
 */
using Galdetix.LightningEye.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace ServerApp.Services;

public enum ServiceState
{
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
}

/// <summary>
/// Controls Windows services through sc.exe.
/// </summary>
public static class ServiceHelper
{
    private const string ScExe = "sc.exe";
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Reads the STATE line of "sc.exe query"; a service sc.exe does not know is NotInstalled.
    /// </summary>
    public static async Task<ServiceState> GetServiceStateAsync(string name)
    {
        // The exit code is ignored so that an unknown service still yields output; a missing STATE
        // line then means NotInstalled.
        var output = await ProcessHelper.RunAsync(ScExe, $"query \"{name}\"", ignoreExitCode: true);
        var state = output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("STATE", StringComparison.Ordinal));

        if (state is null) return ServiceState.NotInstalled;
        if (state.Contains("RUNNING")) return ServiceState.Running;
        if (state.Contains("START_PENDING")) return ServiceState.StartPending;
        if (state.Contains("STOP_PENDING")) return ServiceState.StopPending;
        // Any other state, such as STOPPED or PAUSED, counts as Stopped.
        return ServiceState.Stopped;
    }

    /// <summary>
    /// sc.exe wants a space after each "option=". The auto start type starts the service with
    /// Windows, while demand waits for a manual start. Failures always throw here.
    /// </summary>
    public static Task CreateServiceAsync(string name, string binPath, ILogger logger, bool startAutomatic, string displayName) =>
        RunAsync($"create \"{name}\" binPath= \"{binPath}\" start= {(startAutomatic ? "auto" : "demand")} DisplayName= \"{displayName}\"", logger, ignoreErrors: false);

    /// <summary>
    /// With wait, returns once the service reports RUNNING, or throws after the timeout.
    /// </summary>
    public static async Task StartServiceAsync(string name, ILogger logger, bool wait, bool ignoreErrors)
    {
        // A start that failed with errors ignored skips the wait, since no state change is coming.
        if (await RunAsync($"start \"{name}\"", logger, ignoreErrors) && wait)
            await WaitForStateAsync(name, ServiceState.Running, logger, ignoreErrors);
    }

    /// <summary>
    /// With wait, returns once the service reports STOPPED, or throws after the timeout.
    /// </summary>
    public static async Task StopServiceAsync(string name, ILogger logger, bool wait, bool ignoreErrors)
    {
        if (await RunAsync($"stop \"{name}\"", logger, ignoreErrors) && wait)
            await WaitForStateAsync(name, ServiceState.Stopped, logger, ignoreErrors);
    }

    public static Task DeleteServiceAsync(string name, ILogger logger, bool ignoreErrors) =>
        RunAsync($"delete \"{name}\"", logger, ignoreErrors);

    /// <summary>
    /// Returns false when the command failed and errors are ignored.
    /// </summary>
    private static async Task<bool> RunAsync(string args, ILogger logger, bool ignoreErrors)
    {
        // Any exception from running sc.exe is caught only when errors are ignored; otherwise it
        // reaches the caller.
        try
        {
            await ProcessHelper.RunAsync(ScExe, args);
            return true;
        }
        catch (Exception ex) when (ignoreErrors)
        {
            logger.LogDebug(ex, "{ScExe} {Args} failed; ignored", ScExe, args);
            return false;
        }
    }

    private static async Task WaitForStateAsync(string name, ServiceState expected, ILogger logger, bool ignoreErrors)
    {
        // With a 30-second timeout and 500 ms pauses, the state is read about 60 times, and the
        // deadline is checked only after a read that misses.
        var deadline = DateTime.UtcNow + WaitTimeout;
        while (await GetServiceStateAsync(name) != expected)
        {
            if (DateTime.UtcNow > deadline)
            {
                if (ignoreErrors)
                {
                    logger.LogWarning("Service {Name} did not reach {State}", name, expected);
                    return;
                }

                throw new TimeoutException($"Service {name} did not reach {expected} within {WaitTimeout.TotalSeconds} s");
            }

            await Task.Delay(PollInterval);
        }
    }
}
