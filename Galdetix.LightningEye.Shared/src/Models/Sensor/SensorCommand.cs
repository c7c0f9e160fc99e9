/*
 * Represents one sensor command and converts between it and its comma-separated wire text, where a
 * trailing "?" marks a get query. Parse and From resolve the verb to a CommandType through
 * CommandTypeHelper, falling back to Unknown, and ToCommandString rebuilds the text from the
 * attribute for known types or from the stored fields for Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galdetix.LightningEye.Shared.Helpers;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class SensorCommand
{
    public CommandType Type { get; init; }

    public CommandRole Role { get; init; }

    public string Command { get; init; }

    public string[] Args { get; init; } = [];

    public bool IsGetQuery { get; init; }

    public SensorCommandResult Result { get; set; } = SensorCommandResult.NotStarted;

    public SensorData? Response { get; set; }

    public bool BypassTimingProtocol { get; set; }

    public string ToCommandString()
    {
        if (Type == CommandType.Unknown)
        {
            var cmd = Args.Length == 0
                ? Command
                : string.Join(',', new[] { Command }.Concat(Args));

            return IsGetQuery ? cmd + "?" : cmd;
        }

        // For known types the attribute's command and kind win over the stored Command and
        // IsGetQuery, e.g. a Get member with no args always renders as its command plus "?".
        var attr = CommandTypeHelper.GetCommandType(Type);

        var fullCmd = Args.Length == 0
            ? attr.Command
            : string.Join(',', new[] { attr.Command }.Concat(Args));

        return attr.Kind == CommandKind.Get ? fullCmd + "?" : fullCmd;
    }

    public static SensorCommand From(
        CommandType type,
        params object[] args)
    {
        var attr = CommandTypeHelper.GetCommandType(type);

        return FromInternal(type, attr.Command, attr.Category, args);
    }

    public static SensorCommand From(
        string command,
        CommandRole category = CommandRole.General,
        params object[] args)
    {
        var trimmed = command.Trim();

        // ---- Try to identify structured command ----
        if (CommandTypeHelper.TryMatchCommand(
                trimmed,
                out var type))
            return FromInternal(
                type,
                trimmed,
                category,
                args);

        // ---- Fallback: generic command ----
        return FromInternal(
            CommandType.Unknown,
            trimmed,
            category,
            args);
    }

    public static SensorCommand Parse(
        string raw,
        CommandRole category = CommandRole.General)
    {
        var trimmed = raw.Trim();

        var isGet = trimmed.EndsWith('?');
        if (isGet)
            trimmed = trimmed[..^1];

        // Example: " RANGEALERT,5, ,10? " becomes "RANGEALERT,5, ,10" and then parts [RANGEALERT,
        // 5, 10]; blank entries are dropped, so "?" or ",," fails below.
        var parts = trimmed.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);

        if (parts.Length == 0)
            throw new FormatException("Invalid command");

        var verb = parts[0];

        var args =
            parts.Length > 1
                ? parts[1..]
                : [];

        var kind = isGet
            ? CommandKind.Get
            : CommandKind.Set;

        // The kind taken from the "?" takes part in matching, so a get query only resolves to a
        // Get member; the verb is stored as typed either way.
        var type =
            CommandTypeHelper.TryMatchCommand(verb, kind, out var t)
                ? t
                : CommandType.Unknown;

        var resolvedCategory =
            type != CommandType.Unknown
                ? CommandTypeHelper.GetCommandType(type).Category
                : category;

        return new SensorCommand
        {
            Type = type,
            Role = resolvedCategory,
            Command = verb,
            Args = args,
            IsGetQuery = isGet
        };
    }

    private static SensorCommand FromInternal(
        CommandType type,
        string command,
        CommandRole category,
        object[] args)
    {
        // Invariant formatting keeps numbers culture-neutral on the wire, e.g. 1.5 stays "1.5"
        // rather than "1,5"; null arguments become empty strings.
        var stringArgs = args
            .Select(a => a is IFormattable f
                ? f.ToString(null, CultureInfo.InvariantCulture)
                : a?.ToString() ?? "")
            .ToArray();

        return new SensorCommand
        {
            Type = type,
            Role = category,
            Command = command,
            Args = stringArgs
        };
    }

    public static SensorCommand[] ParseFromLines(
        IEnumerable<string> lines,
        CommandRole category = CommandRole.General)
    {
        // A line that Parse rejects throws FormatException, so one bad line aborts the whole
        // batch.
        return Utils.GetContentLines(lines)
            .Select(line => Parse(line, category))
            .ToArray();
    }
}
