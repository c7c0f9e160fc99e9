/*
 * Bridges the library's internal logging abstraction onto Microsoft.Extensions.Logging. The
 * factory wraps an ILoggerFactory and creates one adapter per category. Each adapter wraps the
 * ILogger made for that category. Every Log and IsEnabled call converts the internal level to a
 * LogLevel and forwards it to that logger. Both constructors throw ArgumentNullException on null.
 */
using System;
using Microsoft.Extensions.Logging;
using UXDivers.Navigation.Logging;

namespace UXDivers.Navigation.Avalonia.Logging
{

    /// <summary>
    /// Adapter that bridges Microsoft.Extensions.Logging.ILogger to the Navigation library's internal logging system.
    /// </summary>
    internal sealed class MicrosoftLoggerAdapter : IInternalLogger
    {
        private readonly ILogger _logger;

        public MicrosoftLoggerAdapter(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Log(InternalLogLevel level, string message)
        {
            _logger.Log(ToMicrosoftLogLevel(level), message);
        }

        public void Log(InternalLogLevel level, string format, params object[] args)
        {
            // The format and args go through the ILogger Log extension as a message template and
            // its arguments. Placeholders are filled by the logging library's template rules, in
            // argument order, not by string.Format.
            _logger.Log(ToMicrosoftLogLevel(level), format, args);
        }

        public void Log(InternalLogLevel level, Exception exception, string message)
        {
            _logger.Log(ToMicrosoftLogLevel(level), exception, message);
        }

        public bool IsEnabled(InternalLogLevel level)
        {
            return _logger.IsEnabled(ToMicrosoftLogLevel(level));
        }

        /// <summary>
        /// Each named internal level maps to the LogLevel of the same name. Any other value, such
        /// as an integer cast to the enum, becomes LogLevel.None, which the logging library uses to
        /// mean nothing is written.
        /// </summary>
        private static LogLevel ToMicrosoftLogLevel(InternalLogLevel level) => level switch
        {
            InternalLogLevel.Trace => LogLevel.Trace,
            InternalLogLevel.Debug => LogLevel.Debug,
            InternalLogLevel.Information => LogLevel.Information,
            InternalLogLevel.Warning => LogLevel.Warning,
            InternalLogLevel.Error => LogLevel.Error,
            InternalLogLevel.Critical => LogLevel.Critical,
            InternalLogLevel.None => LogLevel.None,
            _ => LogLevel.None
        };
    }

    /// <summary>
    /// Factory that bridges Microsoft.Extensions.Logging.ILoggerFactory to the Navigation library's internal logging system.
    /// </summary>
    internal sealed class MicrosoftLoggerFactory : IInternalLoggerFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public MicrosoftLoggerFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public IInternalLogger CreateLogger(string categoryName)
        {
            // A null category name is passed on as an empty string.
            return new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger(categoryName ?? string.Empty));
        }
    }
}
