/*
 * Checks the serial protocol helpers and parsing. A received broadcast line is recognised by its
 * start flag and parsed into a Broadcast. Each reply header maps to its data type, and config and
 * module replies parse into their values. Malformed lines throw FormatException. Command text is
 * checked both ways: command files parse into commands, and client commands render as device
 * verbs.
 */
using System.Text;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.Shared.Models.Sensor.Data.Commands;

namespace LightningEye.Shared.Tests;

public class SensorProtocolTests
{
    /// <summary>
    /// A flash block with a zero date and zero values; Parse drops such blocks from Flashes, as the
    /// broadcast test shows.
    /// </summary>
    const string EmptyBlock = "000000,0,0,0,0,0";

    // A line as the bridge reads it off the port: framed by Utils, split at '\n', '\r' trimmed.
    static string Received(string message) => Encoding.ASCII.GetString(Utils.ToSerial(message)).TrimEnd('\n').TrimEnd('\r');

    [Fact]
    public void Broadcast_line_is_found_and_parsed()
    {
        // One real flash block followed by three empty ones, four blocks in all.
        var line = Received($"STATUS,LE0001,150326,120000,1,0201,0012,05,-12,3,7,150326,115959,25,4200,180,F1,{EmptyBlock},{EmptyBlock},{EmptyBlock}");

        Assert.True(Utils.HasMessageStartFlag(line));
        // The start flag has to be removed before the broadcast check.
        Assert.True(Utils.IsBroadcastMessage(Utils.RemoveMessageStartFlag(line)));
        var sensorId = Utils.GetSensorId(Utils.FromSerial(line));
        Assert.Equal("LE0001", sensorId);

        var broadcast = Assert.IsType<Broadcast>(SensorData.Parse(sensorId, Utils.FromSerial(line)));
        Assert.Equal(HeaderType.Broadcast, broadcast.Type);
        Assert.Equal("LE0001", broadcast.SensorId);
        // The date field is read as day, month and two-digit year, the time as hhmmss, both at
        // offset zero.
        Assert.Equal(new DateTimeOffset(2026, 3, 15, 12, 0, 0, TimeSpan.Zero), broadcast.CurrentSensorDateTime);
        Assert.Equal(AlertLevel.Caution, broadcast.AlertLevel);
        Assert.Equal(ActiveFlags.WarningMinor | ActiveFlags.Engineering, broadcast.ActiveFlags);
        Assert.Equal(SystemLevelStatusFlags.Flag2 | SystemLevelStatusFlags.Flag5, broadcast.SystemLevelStatusFlags);
        Assert.Equal(RelayStatusFlags.Relay1 | RelayStatusFlags.Relay3, broadcast.RelayStatusFlags);
        Assert.Equal(-12, broadcast.EFieldData);
        Assert.Equal((3, 7), (broadcast.FlashCount, broadcast.FlashIndex));

        // The three empty blocks are dropped.
        var flash = Assert.Single(broadcast.Flashes);
        // The flash time 115959 with 25 as hundredths of a second gives 11:59:59 and 250 ms.
        Assert.Equal(new DateTimeOffset(2026, 3, 15, 11, 59, 59, 250, TimeSpan.Zero), flash.DateTime);
        Assert.Equal((4200, 180, "F1"), (flash.DistanceMeters, flash.DirectionDegrees, flash.FlashFlags));
    }

    [Theory]
    [InlineData("SYSUID,SN-42", typeof(SensorSerialNumber), HeaderType.SerialNumber)]
    [InlineData("TUNNELCODE,ABC123", typeof(SensorTunnelSecretCode), HeaderType.TunnelSecretCode)]
    [InlineData("FLASHPARAMS,12,4", typeof(FlashParams), HeaderType.FlashParams)]
    [InlineData("FLASHDATA,4,150326,115959.25,4200,180,F1", typeof(FlashData), HeaderType.FlashData)]
    [InlineData("FLASHDATA,4,000000,0,0,0,0", typeof(NoFlashData), HeaderType.FlashData)]
    [InlineData("MODULEACTLIST,19,17", typeof(ActiveModuleList), HeaderType.ModuleActList)]
    [InlineData("ERROR,Unknown command", typeof(GenericSensorData), HeaderType.Error)]
    [InlineData("OK", typeof(GenericSensorData), HeaderType.None)]
    [InlineData("NOSUCH,1", typeof(GenericSensorData), HeaderType.Unknown)]
    public void Reply_line_parses_into_its_type(string message, Type expectedType, HeaderType expectedHeader)
    {
        // Each reply is framed and read back first, so Parse sees the line as the bridge would.
        var parsed = SensorData.Parse("LE0001", Utils.FromSerial(Received(message)));

        Assert.IsType(expectedType, parsed);
        Assert.Equal(expectedHeader, parsed.Type);
        Assert.Equal("LE0001", parsed.SensorId);
        // None of these reply lines counts as a broadcast.
        Assert.False(Utils.IsBroadcastMessage(message));
    }

    [Fact]
    public void Config_reply_parses_with_its_modules()
    {
        // Latitude and longitude come first, then 37 fields that are all 2; MaximumRange reads as
        // 2.
        var config = Assert.IsType<SysConfig>(SensorData.Parse("LE0001", "SYSCFG,51.5,-0.25," + string.Join(",", Enumerable.Repeat("2", 37))));
        Assert.Equal((51.5, -0.25, 2), (config.Latitude, config.Longitude, config.MaximumRange));

        var modules = Assert.IsType<ActiveModuleList>(SensorData.Parse("LE0001", "MODULEACTLIST,19,17,0"));
        // Codes 19 and 17 map to named modules and 0 to Invalid, in the order given.
        Assert.Equal(new[] { ModulesEnum.LightningEye, ModulesEnum.ExtendedRange, ModulesEnum.Invalid }, modules.ActiveModules);
    }

    [Theory]
    [InlineData("FLASHPARAMS,x,1")]
    [InlineData("STATUS,LE0001,150326,120000,1")]
    [InlineData("STATUS,LE0001,150326,120000,4,0000,0000,00,0,0,0," + EmptyBlock + "," + EmptyBlock + "," + EmptyBlock + "," + EmptyBlock)]
    [InlineData(",,,")]
    public void Malformed_line_is_refused(string message)
    {
        // The cases are a non-numeric field, a truncated STATUS line, a STATUS line with alert
        // level 4 and four empty blocks, and a line of empty fields.
        Assert.Throws<FormatException>(() => SensorData.Parse("LE0001", message));
    }

    [Fact]
    public void Command_text_round_trips_through_a_command_file()
    {
        // Blank lines and a lone '#' give no command. The padding around SYSCFG? is trimmed, and
        // the unknown verb OUTMASK1 is kept.
        string[] file = ["DIST,10,20,30,40", "", "  SYSCFG?  ", "OUTMASK1", "#"];

        var commands = SensorCommand.ParseFromLines(file, CommandRole.Client);

        Assert.Equal(new[] { CommandType.DIST, CommandType.SYSCFG, CommandType.Unknown }, commands.Select(c => c.Type));
        Assert.Equal(new[] { "DIST,10,20,30,40", "SYSCFG?", "OUTMASK1" }, commands.Select(c => c.ToCommandString()));
        // Known verbs take their role from the command table, unknown ones keep the caller's.
        Assert.Equal(new[] { CommandRole.General, CommandRole.General, CommandRole.Client }, commands.Select(c => c.Role));
        // One bad line fails the whole parse, even after a valid one.
        Assert.Throws<FormatException>(() => SensorCommand.ParseFromLines(["DIST,1", ",,"]));
    }

    [Theory]
    [InlineData(CommandType.LightningSettings_ActiveLevel, new object[] { 2, 3 }, "RANGEALERT,2,3")]
    [InlineData(CommandType.RequestConfig, new object[0], "SYSCFG?")]
    public void Client_command_is_sent_as_its_device_verb(CommandType type, object[] args, string expected)
    {
        // From renders the client type as the device verb with its arguments. ActiveLevel with 2
        // and 3 becomes RANGEALERT,2,3, and RequestConfig without arguments becomes SYSCFG?.
        var command = SensorCommand.From(type, args);

        Assert.Equal(expected, command.ToCommandString());
        Assert.Equal(CommandRole.Client, command.Role);
    }
}
