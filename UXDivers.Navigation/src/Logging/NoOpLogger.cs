/*
 * A logger that drops every message and reports every level as disabled, plus a factory that hands
 * out that one shared logger.
 */
using System;

namespace UXDivers.Navigation.Logging;

internal sealed class NoOpLogger : IInternalLogger  // interface implementation
{
    public static NoOpLogger Instance { get; } = new NoOpLogger();  // read-only static property

    public void Log(InternalLogLevel level, string message) { }
    public void Log(InternalLogLevel level, string format, params object?[] args) { }
    public void Log(InternalLogLevel level, Exception exception, string message) { }
    public bool IsEnabled(InternalLogLevel level) => false;  // expression-bodied method
}

internal sealed class NoOpLoggerFactory : IInternalLoggerFactory  // interface implementation
{
    /// <summary>
    /// The category name is ignored, so every category gets the same single NoOpLogger instance.
    /// </summary>
    public IInternalLogger CreateLogger(string categoryName) => NoOpLogger.Instance;
}
