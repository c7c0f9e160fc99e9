/*
 * Maps HeaderType enum members to their attributes by reflection. Each member's
 * HeaderTypeAttribute gives the header text a sensor line starts with and, optionally, the command
 * that line answers. SensorData.Parse uses TryMatchHeader to classify incoming lines.
 * IsUnsolicited and IsResponseFor let a caller check whether a header answers a command string it
 * sent. Every lookup rescans the enum, so no results are cached.
 */
using System.Reflection;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class HeaderTypeAttribute(string header, string? command) : Attribute
{
    public string Header { get; } = header;
    public string? Command { get; } = command;
}

public static class HeaderTypeHelper
{
    /// <summary>
    /// Throws InvalidOperationException when the member has no attribute, whereas GetAttribute
    /// returns null in that case.
    /// </summary>
    public static HeaderTypeAttribute GetHeaderType(this HeaderType value)
    {
        var field = typeof(HeaderType).GetField(value.ToString());
        return field?.GetCustomAttribute(typeof(HeaderTypeAttribute)) is not HeaderTypeAttribute attr
            ? throw new InvalidOperationException($"Missing HeaderTypeAttribute for {value}")
            : attr;
    }

    /// <summary>
    /// Uses a case-sensitive exact match, and the first member in enum value order wins; a miss
    /// yields HeaderType.Unknown.
    /// </summary>
    public static bool TryMatchHeader(string header, out HeaderType type)
    {
        foreach (var candidate in Enum.GetValues<HeaderType>())
        {
            var field = typeof(HeaderType).GetField(candidate.ToString());
            var attr = field?.GetCustomAttribute(typeof(HeaderTypeAttribute)) as HeaderTypeAttribute;
            if (attr != null && header.Equals(attr.Header, StringComparison.Ordinal))
            {
                type = candidate;
                return true;
            }
        }
        type = HeaderType.Unknown;
        return false;
    }

    /// <summary>
    /// A member that has an attribute but no Command counts as unsolicited; a member without the
    /// attribute does not.
    /// </summary>
    public static bool IsUnsolicited(this HeaderType type)
    {
        var attr = GetAttribute(type);
        return attr is not null && attr.Command is null;
    }

    public static bool IsResponseFor(this HeaderType responseType, string commandString)
    {
        var attr = GetAttribute(responseType);
        // Only the text before the first comma counts, so "ABC,1,2" is compared as "ABC".
        var commandHeader = commandString.Split(',')[0];

        // Fallback: matches when no other type claims this command
        if (attr?.Command is null)
            return !HasSpecificResponseType(commandHeader);

        return string.Equals(attr.Command, commandHeader, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Command names are compared case-insensitively, the same way IsResponseFor compares them.
    /// </summary>
    private static bool HasSpecificResponseType(string command)
    {
        foreach (var type in Enum.GetValues<HeaderType>())
        {
            var attr = GetAttribute(type);
            if (attr?.Command is not null && string.Equals(attr.Command, command, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static HeaderTypeAttribute? GetAttribute(HeaderType type)
    {
        var field = typeof(HeaderType).GetField(type.ToString());
        return field is null ? null : field.GetCustomAttribute(typeof(HeaderTypeAttribute)) as HeaderTypeAttribute;
    }
}
