/*
 * Builds flash records from a sensor's split text fields: timestamp, distance in meters, direction
 * in degrees and a flag string. FromBroadcast throws on bad input and expects date, time and
 * fraction digits in fields 0 to 2. TryFromFlashData returns false on a missing sensor id, a short
 * array or the no-flash marker, reads the timestamp from fields 1 and 2 with a dot before the
 * fraction, and also sets RawData and Type. NoFlashData records which index was asked for when
 * there is none, and FlashParams holds a flash count and index.
 */
using Galdetix.LightningEye.Shared.Helpers;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class NoFlashData : SensorData
{
    public int RequestedIndex { get; init; }

    /// <summary>
    /// Keeps the index that was requested so the caller can tell which lookup came back empty.
    /// </summary>
    public NoFlashData(int requestedIndex)
    {
        RequestedIndex = requestedIndex;
    }
}

public class FlashData : SensorData
{
    public int DistanceMeters { get; init; }
    public int DirectionDegrees { get; init; }
    /// <summary>
    /// Set at construction time, but both factories overwrite it with the parsed timestamp.
    /// </summary>
    public DateTimeOffset DateTime { get; init; } = DateTimeOffset.Now;
    public string FlashFlags { get; init; } = string.Empty;

    public FlashData()
    {
    }

    public static FlashData FromBroadcast(string sensorId, string[] data)
    {
        if (data == null || data.Length < 6)
        {
            // A null array is reported as having 0 fields.
            throw new ArgumentException($"FlashData requires at least 6 fields, got {(data != null ? data.Length : 0)}");
        }

        // An all-zero first field is rejected, as TryFromFlashData does with its field 1.
        if (data[0] == "000000")
        {
            throw new ArgumentException("Invalid flash data");
        }

        if (string.IsNullOrEmpty(sensorId))
        {
            throw new ArgumentException("SensorId must be not empty");
        }

        // Joins date, time and fraction digits with spaces so that a fraction of one to five
        // digits matches one of the formats below.
        string flashDataString = $"{data[0]} {data[1]} {data[2]}";

        string[] formats =
        [
            "ddMMyy HHmmss f",
            "ddMMyy HHmmss ff",
            "ddMMyy HHmmss fff",
            "ddMMyy HHmmss ffff",
            "ddMMyy HHmmss fffff"
        ];

        DateTimeOffset flashDateTime = SensorDataParseHelper.ReadDateTimeOffset(
            flashDataString,
            formats,
            "FlashDateTime");

        int flashDistanceMeter = SensorDataParseHelper.ReadInt(data, 3, "FlashDistanceMeter");
        int flashDirectionDegrees = SensorDataParseHelper.ReadInt(data, 4, "FlashDirectionDegrees");
        // The flags are kept as raw text and are not parsed.
        string flashFlags = data[5];

        return new FlashData
        {
            SensorId = sensorId,
            DateTime = flashDateTime,
            DistanceMeters = flashDistanceMeter,
            DirectionDegrees = flashDirectionDegrees,
            FlashFlags = flashFlags
        };
    }

    /// <summary>
    /// Attempts to parse raw flash data and creates a FlashData,
    /// returning whether or not it succeeded
    /// </summary>
    public static bool TryFromFlashData(string sensorId, string rawData, string[] data, out FlashData flash)
    {
        // Stays null on every path that returns false.
        flash = null;

        if (string.IsNullOrWhiteSpace(sensorId))
        {
            return false;
        }

        if (data == null || data.Length < 6)
        {
            return false;
        }

        // This is NO FLASH in array mode
        if (data[1] == "000000")
        {
            return false;
        }

        // Field 0 is not read here; field 2 carries time and fraction together, such as
        // HHmmss.fff.
        var stringDate = $"{data[1]} {data[2]}";

        // Keep this in the same order as FromBroadcast:
        string[] formats =
        [
            "ddMMyy HHmmss.f",
            "ddMMyy HHmmss.ff",
            "ddMMyy HHmmss.fff",
            "ddMMyy HHmmss.ffff",
            "ddMMyy HHmmss.fffff"
        ];

        // Only the checks above lead to a false return; exceptions from these helper reads are not
        // caught here.
        DateTimeOffset flashDateTime = SensorDataParseHelper.ReadDateTimeOffset(
            stringDate,
            formats,
            "FlashDateTime");

        int flashDistanceMeter = SensorDataParseHelper.ReadInt(data, 3, "FlashDistanceMeter");
        int flashDirectionDegrees = SensorDataParseHelper.ReadInt(data, 4, "FlashDirectionDegrees");
        string flashFlags = data[5];

        flash = new FlashData
        {
            SensorId = sensorId,
            DateTime = flashDateTime,
            DistanceMeters = flashDistanceMeter,
            DirectionDegrees = flashDirectionDegrees,
            FlashFlags = flashFlags,
            RawData = rawData,
            Type = HeaderType.FlashData
        };
        return true;
    }
}

public class FlashParams : SensorData
{
    public int CurrentFlashCount { get; init; }
    /// <summary>
    /// Unlike the count, the index can be changed after construction.
    /// </summary>
    public int CurrentFlashIndex { get; set; }

    public FlashParams()
    {
    }

    public FlashParams(string[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // We expect at least 2 fields
        if (data.Length < 2)
        {
            // Fields after the second are ignored.
            throw new FormatException($"Invalid flash params length: {data.Length} (expected 2)");
        }

        CurrentFlashCount = SensorDataParseHelper.ReadInt(data, 0, "CurrentFlashCount");
        CurrentFlashIndex = SensorDataParseHelper.ReadInt(data, 1, "CurrentFlashIndex");
    }
}
