/*
 * Builds a broadcast record from an already split field array: header fields at indexes 0 to 9,
 * then four six-field flash blocks at 10 to 33. Status fields are parsed as hexadecimal flags, and
 * only occupied blocks become FlashData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Galdetix.LightningEye.Shared.Helpers;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

public class Broadcast : SensorData
{
    public Broadcast()
    {
    }

    public Broadcast(string[] data)
    {
        if (data is null)
            throw new ArgumentNullException(nameof(data));

        // Index 33 is the last field read (block 3 covers 28 to 33), so 34 fields is the minimum
        // length that avoids an index exception.
        if (data.Length < 34)
            throw new FormatException($"Invalid broadcast message length: {data.Length} (expected 35)");

        SensorId = data[0];
        // Date and time arrive as two fields and are joined with a space to fit the single format,
        // e.g. "150324" and "134501" become "150324 134501".
        var dateTimeStr = data[1] + " " + data[2];
        var formats = new[]
        {
            "ddMMyy HHmmss"
        };
        CurrentSensorDateTime = SensorDataParseHelper.ReadDateTimeOffset(dateTimeStr, formats, "FlashDateTime");
        var alertLevel = int.Parse(data[3], CultureInfo.InvariantCulture);
        // Checked before the cast because casting an int to an enum never fails, so out-of-range
        // values would otherwise pass silently.
        if (alertLevel is < 0 or > 3) throw new FormatException("Invalid alert level: " + data[3]);

        AlertLevel = (AlertLevel)alertLevel;
        ActiveFlags = (ActiveFlags)ushort.Parse(data[4], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        SystemLevelStatusFlags = (SystemLevelStatusFlags)ushort.Parse(data[5], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
        RelayStatusFlags =
            (RelayStatusFlags)byte.Parse(data[6], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        EFieldData = SensorDataParseHelper.ReadSignedInt(data, 7, "ElectricField");
        FlashCount = SensorDataParseHelper.ReadInt(data, 8, "Flash count");
        FlashIndex = SensorDataParseHelper.ReadInt(data, 9, "Flash index");

        var flashStartIndex = 10;
        var attrCount = 6;


        var dataBlocks = new List<FlashData>(4);
        //We have 4 blocks
        const int dataBlockCount = 4;

        for (var i = 0; i < dataBlockCount; i++)
        {
            // Block i starts at 10 + 6*i, giving 10, 16, 22 and 28; a block whose first field is
            // "000000" is skipped, so Flashes holds 0 to 4 entries.
            var start = flashStartIndex + i * attrCount;
            if (data[start] != "000000")
                dataBlocks.Add(FlashData.FromBroadcast(SensorId, data[start..(start + attrCount)]));
        }

        Flashes = dataBlocks.ToArray();
    }

    public DateTimeOffset CurrentSensorDateTime { get; init; }

    public AlertLevel AlertLevel { get; init; }

    public ActiveFlags ActiveFlags { get; init; }

    public SystemLevelStatusFlags SystemLevelStatusFlags { get; init; }

    public RelayStatusFlags RelayStatusFlags { get; init; }

    public int EFieldData { get; init; }

    public int FlashCount { get; init; }

    public int FlashIndex { get; init; }

    public FlashData[] Flashes { get; init; } = [];
}
