using System;

namespace UXDivers.Navigation.Logging
{
    /// <summary>
    /// Internal logger interface for Navigation infrastructure logging.
    /// Allows opt-in structured logging without depending on specific logging libraries.
    /// </summary>
    internal interface IInternalLogger
    {
        void Log(InternalLogLevel level, string message);
        void Log(InternalLogLevel level, string format, params object?[] args);
        void Log(InternalLogLevel level, Exception exception, string message);
        bool IsEnabled(InternalLogLevel level);
    }

    /// <summary>
    /// Log level enum for internal Navigation logging.
    /// </summary>
    internal enum InternalLogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical,
        /// <summary>
        /// Comes last, so a level threshold set to None is above every real level.
        /// </summary>
        None 
    }

    /// <summary>
    /// Factory for creating internal loggers with category names.
    /// </summary>
    internal interface IInternalLoggerFactory
    {
        IInternalLogger CreateLogger(string categoryName);
    }
}
