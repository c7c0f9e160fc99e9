using Serilog.Core;
using Serilog.Events;

namespace Galdetix.LightningEye.Shared.Logging;

/// <summary>
/// Serilog enricher that adds a single <c>Version</c> property containing the application version
/// (captured once at construction) to every log event.
/// </summary>
public class VersionEnricher : ILogEventEnricher
{
    /// <summary>
    /// Computed once per enricher instance so each log event does not repeat the reflection lookup.
    /// </summary>
    readonly string _version;

    /// <summary>
    /// Initialises a new instance and captures the current application version.
    /// </summary>
    public VersionEnricher()
    {
        // Serilog creates this through its parameterless constructor in ApplyEnrichment, so the
        // version must come from the shared helper rather than an argument.
        _version = LoggingSetup.GetApplicationVersion();
    }

    /// <summary>
    /// Adds the cached version string as the <c>Version</c> property on the log event.
    /// </summary>
    /// <param name="logEvent">The log event being processed.</param>
    /// <param name="factory">Factory for creating log event properties.</param>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
    {
        // AddOrUpdateProperty overwrites any Version property already on the event.
        logEvent.AddOrUpdateProperty(factory.CreateProperty("Version", _version));
    }
}
