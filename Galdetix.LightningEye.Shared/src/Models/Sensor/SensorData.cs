/*
 * Turns one raw sensor line into a typed SensorData object and lets the whole type family
 * round-trip through System.Text.Json. Parse trims the line, splits it on commas and looks up the
 * first field as a header through HeaderTypeHelper. Headers with a dedicated subclass get that
 * subclass built from the remaining fields, while other matched headers and unrecognized lines
 * become GenericSensorData. A first field that is not a header is tried as a token through
 * TokenTypeHelper. Every result keeps the sensor id and, in RawData, the untrimmed original line.
 */
using System.Text.Json.Serialization;
using Galdetix.LightningEye.Shared.Models.Sensor.Data.Commands;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

/// <summary>
/// Serialized JSON names the subtype in a "$kind" property; a subclass missing from this list fails
/// to serialize through a SensorData reference.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$kind")]
[JsonDerivedType(typeof(Broadcast), "broadcast")]
[JsonDerivedType(typeof(SysConfig), "sysconfig")]
[JsonDerivedType(typeof(FlashParams), "flashparams")]
[JsonDerivedType(typeof(FlashData), "flashdata")]
[JsonDerivedType(typeof(NoFlashData), "noflashdata")]
[JsonDerivedType(typeof(SensorSerialNumber), "serialnumber")]
[JsonDerivedType(typeof(SensorTunnelSecretCode), "tunnelsecretcode")]
[JsonDerivedType(typeof(GenericSensorData), "generic")]
[JsonDerivedType(typeof(SensorSettings), "sensorsettings")]
[JsonDerivedType(typeof(ActiveModuleList), "moduleactlist")]
public abstract class SensorData
{
    public HeaderType Type { get; set; }
    public string? SensorId { get; set; }
    public string? RawData { get; set; }

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace input, and FormatException when
    /// nothing but commas remains.
    /// </summary>
    public static SensorData Parse(string sensorId, string sensorMessage)
    {
        if (string.IsNullOrWhiteSpace(sensorMessage))
            throw new ArgumentException(@"Invalid data. Message is empty", nameof(sensorMessage));

        var message = sensorMessage.Trim();

        // A line with no comma is always treated as a bare token, never as a header; if TryMatch
        // fails, TokenType is Unknown and TokenDetail is null.
        if (!message.Contains(',', StringComparison.Ordinal))
        {
            TokenTypeHelper.TryMatch(message, out var singleTokenType, out var singleDetail);
            return new GenericSensorData
            {
                SensorId = sensorId,
                Type = HeaderType.None,
                Token = message,
                TokenType = singleTokenType,
                TokenDetail = singleDetail,
                RawData = sensorMessage
            };
        }

        // Empty fields are dropped, so "A,,B" yields A and B and later positions shift left, while
        // ",,," yields nothing.
        var tokens = message.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (tokens.Length < 1)
            throw new FormatException("Invalid message: " + sensorMessage);

        var header = tokens[0];
        // Args excludes the header, so subclass constructors index their fields from zero.
        var args = tokens.Length > 1 ? tokens[1..] : [];

        // A FlashData line that TryFromFlashData rejects becomes NoFlashData built from its first
        // argument; matched headers without their own case here fall through to GenericSensorData.
        if (HeaderTypeHelper.TryMatchHeader(header, out var headerType))
            return headerType switch
            {
                // --- Unsolicited ---
                HeaderType.Broadcast => new Broadcast(args)
                {
                    SensorId = sensorId,
                    Type = headerType,
                    RawData = sensorMessage
                },

                // --- Solicited: TL1 Request/Response ---
                HeaderType.SysConfig => new SysConfig(args)
                {
                    SensorId = sensorId,
                    Type = headerType,
                    RawData = sensorMessage
                },
                HeaderType.FlashParams => new FlashParams(args)
                {
                    SensorId = sensorId,
                    Type = headerType,
                    RawData = sensorMessage
                },
                HeaderType.FlashData => FlashData.TryFromFlashData(sensorId, sensorMessage, args, out var flash)
                    ? flash
                    : new NoFlashData(Helpers.SensorDataParseHelper.ReadInt(args, 0, "FlashIndexNumber"))
                    {
                        SensorId = sensorId,
                        Type = headerType,
                        RawData = sensorMessage
                    },
                HeaderType.SerialNumber => new SensorSerialNumber(args)
                {
                    SensorId = sensorId,
                    Type = headerType,
                    RawData = sensorMessage
                },
                HeaderType.TunnelSecretCode => new SensorTunnelSecretCode(args)
                {
                    SensorId = sensorId,
                    Type = headerType,
                    RawData = sensorMessage
                },

                // --- Solicited: Module Commands ---
                HeaderType.ModuleActList => new ActiveModuleList(args)
                {
                    SensorId = sensorId,
                    Type = headerType,
                    RawData = sensorMessage
                },

                _ => new GenericSensorData
                {
                    SensorId = sensorId,
                    Type = headerType,
                    Header = header,
                    Args = args,
                    RawData = sensorMessage
                }
            };

        // --- No TL1 header: try token match ---
        if (TokenTypeHelper.TryMatch(header, out var tokenType, out var tokenDetail))
        {
            // Fields after the header replace the detail TryMatch derived and are joined by
            // commas, so a matching token followed by " a,,b" gives the detail "a,b".
            if (args.Length > 0)
                tokenDetail = string.Join(",", args).Trim();

            return new GenericSensorData
            {
                SensorId = sensorId,
                Type = HeaderType.None,
                Token = header,
                TokenType = tokenType,
                TokenDetail = tokenDetail,
                RawData = sensorMessage
            };
        }

        // --- Unrecognized ---
        return new GenericSensorData
        {
            SensorId = sensorId,
            Type = HeaderType.Unknown,
            Header = header,
            Args = args,
            RawData = sensorMessage
        };
    }
}
