using Serilog.Core;
using Serilog.Events;

namespace Galdetix.LightningEye.Shared.Logging;

/// <summary>
/// Serilog enricher that adds a <c>Class</c> property containing the logical class name portion
/// extracted from the <c>SourceContext</c> by trimming namespaces.
/// </summary>
public class ClassNameEnricher : ILogEventEnricher
{
    /// <summary>
    /// Adds the extracted class name (if available) as the <c>Class</c> property on the log event.
    /// </summary>
    /// <param name="logEvent">The log event being processed.</param>
    /// <param name="factory">Factory for creating log event properties.</param>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
    {
        // Events without a SourceContext, such as those written through the static logger, get no
        // Class property.
        if (!logEvent.Properties.TryGetValue("SourceContext", out var sc)) return;

        // Serilog typically represents values as ScalarValue
        if (sc is ScalarValue { Value: string fullName })
        {
            // Only the part after the last dot is kept, e.g. "Galdetix.LightningEye.Worker" becomes
            // "Worker"; a name without a dot is used whole.
            var lastDot = fullName.LastIndexOf('.');
            var trimmed = lastDot >= 0 ? fullName[(lastDot + 1)..] : fullName;
            logEvent.AddOrUpdateProperty(factory.CreateProperty("Class", trimmed));
        }
    }
}
