/*
 * Reads CommandTypeAttribute metadata (wire command text, get or set kind, role) from CommandType
 * members by reflection, and finds the member whose command text matches a given string. Every
 * lookup reflects on each call; nothing is cached.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class CommandTypeAttribute(string command, CommandKind kind, CommandRole category = CommandRole.General)
    : Attribute
{
    public string Command { get; } = command;
    public CommandRole Category { get; } = category;
    public CommandKind Kind { get; } = kind;
}

public static class CommandTypeHelper
{
    public static CommandTypeAttribute GetCommandType(this CommandType value)
    {
        var member = typeof(CommandType).GetField(value.ToString())!;
        if (Attribute.GetCustomAttribute(member, typeof(CommandTypeAttribute)) is CommandTypeAttribute attr)
            return attr;

        throw new InvalidOperationException($"Missing CommandTypeAttribute for {value}");
    }

    public static bool TryMatchCommand(string command, out CommandType type)
    {
        return TryMatchCommand(command, null, out type);
    }

    public static bool TryMatchCommand(string command, CommandKind? expectedKind, out CommandType type)
    {
        // Members are tried in declaration order; Unknown and members without the attribute are
        // skipped, and the text comparison is ordinal and case-sensitive. With no expected kind,
        // the first member with matching text wins even if a later one shares it.
        foreach (var v in Enum.GetValues<CommandType>())
        {
            if (v == CommandType.Unknown) continue;

            var field = typeof(CommandType).GetField(v.ToString())!;
            if (Attribute.GetCustomAttribute(field, typeof(CommandTypeAttribute)) is not CommandTypeAttribute attr)
                continue;

            if (!command.Equals(attr.Command, StringComparison.Ordinal))
                continue;

            if (expectedKind.HasValue && attr.Kind != expectedKind.Value)
                continue; // keep scanning: same base may have GET('?') but no SET, etc.

            type = v;
            return true;
        }

        type = CommandType.Unknown;
        return false;
    }

    public static bool TryGetCategory(CommandType type, out CommandRole category)
    {
        // Unknown has no attribute, so it is answered here before GetCommandType, which would
        // throw.
        if (type == CommandType.Unknown)
        {
            category = CommandRole.General;
            return false;
        }

        var attr = type.GetCommandType();
        category = attr.Category;
        return true;
    }
}
