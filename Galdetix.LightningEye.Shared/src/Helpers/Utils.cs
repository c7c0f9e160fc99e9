using System.Text;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Shared.Helpers;

/// <summary>
/// Serial framing of the sensor protocol. Every line, in both directions, is ASCII: the start flag,
/// the message and CR LF, e.g. "$STATUS,LE0001,...\r\n". A message is a header, or a command verb,
/// followed by comma-separated fields; the header strings are declared on <see cref="HeaderType"/>.
/// </summary>
public static class Utils
{
    const char MessageStartFlag = '$';

    const string LineEnd = "\r\n";

    /// <summary>
    /// Frames one message as the bytes to write to the port.
    /// </summary>
    public static byte[] ToSerial(string message) => Encoding.ASCII.GetBytes(MessageStartFlag + message + LineEnd);

    /// <summary>
    /// Gives the message of one received line, without its start flag and line end.
    /// </summary>
    public static string FromSerial(string line) => RemoveMessageStartFlag(line.TrimEnd('\r', '\n'));

    public static bool HasMessageStartFlag(string line) => !string.IsNullOrEmpty(line) && line[0] == MessageStartFlag;

    /// <summary>
    /// A line without the start flag is returned unchanged.
    /// </summary>
    public static string RemoveMessageStartFlag(string line) => HasMessageStartFlag(line) ? line[1..] : line;

    /// <summary>
    /// True when the message's header is the broadcast header.
    /// </summary>
    public static bool IsBroadcastMessage(string message) =>
        HeaderTypeHelper.TryMatchHeader(message.Split(',')[0].Trim(), out var type) && type == HeaderType.Broadcast;

    /// <summary>
    /// The sensor id is the broadcast's first field after the header. Throws FormatException for a
    /// message that is not a broadcast with an id.
    /// </summary>
    public static string GetSensorId(string message)
    {
        var fields = message.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!IsBroadcastMessage(message) || fields.Length < 2)
            throw new FormatException("Not a broadcast with a sensor id: " + message);

        return fields[1];
    }

    /// <summary>
    /// The command lines of a command file: lines are trimmed, and blank lines and lines starting
    /// with '#' (the end marker and comments) are dropped.
    /// </summary>
    public static IEnumerable<string> GetContentLines(IEnumerable<string> lines) =>
        lines.Select(line => line.Trim()).Where(line => line.Length > 0 && line[0] != '#');
}
