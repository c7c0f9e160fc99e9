using Microsoft.Extensions.Logging;

namespace Galdetix.LightningEye.Shared.Logging;

/// <summary>
/// Provides registration and handling of unhandled exceptions for logging.
/// </summary>
public static class UnhandledExceptionHandler
{
    /// <summary>
    /// Registers global event handlers for unhandled exceptions and unobserved task exceptions.
    /// These handlers will log exceptions using the provided logger.
    /// </summary>
    /// <param name="logger">The logger instance to use for logging unhandled exceptions.</param>
    public static void Register(ILogger logger)
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // ExceptionObject may be a non-Exception object thrown from other runtimes, in which
            // case ex is null and the null branch of LogException is used.
            var ex = e.ExceptionObject as Exception;
            var isTerminating = e.IsTerminating;
            // When IsTerminating is true the process ends right after this handler, so this log
            // call is the last chance to record the failure.
            LogException(logger, ex, "UnhandledException", isTerminating
                ? "Application is terminating due to unhandled exception."
                : "Unhandled exception occurred.");
        };

        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            var ex = e.Exception;
            // Marking the exception as observed keeps the runtime from escalating it; it must
            // happen whether or not logging succeeds, so it runs before the log call.
            e.SetObserved(); // Prevents process termination
            LogException(logger, ex, "UnobservedTaskException", "Unobserved task exception. Task has been marked as observed.");
        };
    }

    /// <summary>
    /// Logs an exception with an event type and message using the specified logger.
    /// </summary>
    /// <param name="logger">The logger instance to use for logging.</param>
    /// <param name="exception">The exception to log.</param>
    /// <param name="eventType">The event type label for structured logging.</param>
    /// <param name="message">The message to log with the exception.</param>
    public static void LogException(ILogger logger, Exception? exception, string eventType, string message)
    {
        if (exception is not null)
        {
            logger.LogError(exception, "[{EventType}] {Message}", eventType, message);
        }
        else
        {
            // The message template differs from the exception branch so that a missing exception
            // object is still distinguishable in structured logs.
            logger.LogError("[{EventType}] {Message} Exception object was null or not an Exception.", eventType, message);
        }
    }
}
