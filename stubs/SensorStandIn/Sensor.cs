// Stand-in for the lightning sensor device, which cannot be had here: its state, its STATUS broadcast and the one
// reply line to each command, built with Shared's header strings, command texts and command parser.
using System.Globalization;
using System.Security.Cryptography;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace SensorStandIn;

sealed class Sensor(string id, string serialNumber)
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly ModulesEnum[] ActiveModules = [ModulesEnum.LightningEye];

    // SysConfig's 39 fields in its read order: latitude, longitude, 4 range distances (km), 4 range alert levels,
    // 8 feature warning levels, 3 persistences (s), 3 trigger flash counts, site correction factor, 3 relay
    // selections, relay inactive start and end (min), DF status and offset, FSG status, active module count,
    // maximum range, severe storm distance and flash count, E-field threshold value and level.
    static readonly double[] Factory =
    [
        40.4168, -3.7038, 8, 16, 24, 32, 3, 2, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 600, 600, 600, 1, 1, 1, 1, 1, 2, 3, 0, 0,
        0, 0, 0, ActiveModules.Length, 35, 10, 10, 1000, 1
    ];

    const int Lat = 0, Dist = 2, RangeLevel = 6, Feature = 10, Persist = 18, Trigger = 21, Scf = 24, RelaySel = 25,
        RelayInactive = 28, DfOffset = 31, Fsg = 32, Severe = 35, EFieldLevel = 38;

    const string Ok = "OK";

    readonly Lock gate = new();
    readonly double[] config = (double[])Factory.Clone();
    readonly List<(DateTime Time, int Distance, int Direction, string Flags)> flashes = [];
    readonly string tunnelCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    readonly string version = typeof(Sensor).Assembly.GetName().Version!.ToString();
    AlertLevel alert;
    ushort activeFlags, statusFlags;
    int eField, relays, broadcastFlashes;
    bool broadcasting = true;
    ModulesEnum[] modules = ActiveModules;

    /// <summary>
    /// The STATUS message, or null while broadcasts are stopped. Its 4 flash blocks carry the flashes not broadcast
    /// yet, oldest first; more than 4 wait for the next broadcast.
    /// </summary>
    public string? Broadcast()
    {
        lock (gate)
        {
            if (!broadcasting)
                return null;

            var now = DateTime.UtcNow;
            var fresh = flashes.Skip(broadcastFlashes).Take(4).ToList();
            broadcastFlashes += fresh.Count;
            var blocks = Enumerable.Range(0, 4).Select(k => k < fresh.Count
                ? $"{fresh[k].Time.ToString("ddMMyy,HHmmss,fffff", Inv)},{fresh[k].Distance},{fresh[k].Direction},{fresh[k].Flags}"
                : "000000,000000,0,0,0,0");
            return Reply(HeaderType.Broadcast, [id, now.ToString("ddMMyy", Inv), now.ToString("HHmmss", Inv), (int)alert,
                activeFlags.ToString("X4"), statusFlags.ToString("X4"), relays.ToString("X2"), eField, flashes.Count,
                Math.Max(flashes.Count - 1, 0), .. blocks]);
        }
    }

    /// <summary>
    /// The reply to one received message, or null for a blank or comment line.
    /// </summary>
    public string? Handle(string message)
    {
        SensorCommand? cmd;
        try
        {
            cmd = SensorCommand.ParseFromLines([message]).FirstOrDefault();
        }
        catch (FormatException)
        {
            return Reply(HeaderType.Error, [message.Trim(), "invalid command"]);
        }
        if (cmd is null)
            return null;

        // A verb may carry its first argument as trailing digits, as in "STARTBTD1" and "OUTMASK0".
        var verb = cmd.Command.TrimEnd("0123456789".ToCharArray());
        string[] a = verb.Length < cmd.Command.Length ? [cmd.Command[verb.Length..], .. cmd.Args] : cmd.Args;
        var type = cmd.Type;
        if (type == CommandType.Unknown)
            CommandTypeHelper.TryMatchCommand(verb, cmd.IsGetQuery ? CommandKind.Get : CommandKind.Set, out type);
        bool Query(HeaderType header) => cmd.IsGetQuery && verb == header.GetHeaderType().Command;

        lock (gate)
        {
            try
            {
                return type switch
                {
                    CommandType.SYSCFG => Reply(HeaderType.SysConfig, config.Select((v, i) => (object)(
                        i is Lat or Lat + 1 or Scf ? v.ToString(Inv) : Math.Round(v).ToString(Inv))).ToArray()),
                    CommandType.SETSDTCMD => string.Join(',', CommandType.SETSDTCMD.GetCommandType().Command,
                        DateTime.UtcNow.ToString("ddMMyy,HHmmss", Inv)),
                    CommandType.SYSVER => string.Join(',', CommandType.SYSVER.GetCommandType().Command, version),
                    CommandType.SYSUID => Reply(HeaderType.SerialNumber, [serialNumber]),
                    CommandType.DIST => Set(Dist, a, 4),
                    CommandType.RANGEALERT => Set(RangeLevel + Number(a[0], 1, 4) - 1, a[1..], 1),
                    CommandType.ALERTPERSIST => Set(Persist + Number(a[0], 1, 3) - 1, a[1..], 1),
                    CommandType.ALERTTRIGGER => Set(Trigger + Number(a[0], 1, 3) - 1, a[1..], 1),
                    CommandType.FEATUREWARN => Set(Feature + Number(a[0], 0, 7), a[1..], 1),
                    CommandType.SEVEREPARAMS => Set(Severe, a, 2),
                    CommandType.SEFLEVEL => Set(EFieldLevel, a, 1),
                    CommandType.SCF => Set(Scf, a, 1),
                    CommandType.CALCSCF => Set(Scf, [(double.Parse(a[0], Inv) / double.Parse(a[1], Inv)).ToString(Inv)], 1),
                    CommandType.DFOFFSET => Set(DfOffset, a, 1),
                    CommandType.GPSLOC => Set(Lat, a, 2),
                    CommandType.RELAYSUB => Set(RelaySel + Number(a[0], 1, 3) - 1, a[1..], 1),
                    CommandType.RELAYINACTIVE => Set(RelayInactive, a, 2),
                    CommandType.RELAYSET => Do(() => relays ^= 1 << (Number(a[0], 1, 3) - 1)),
                    CommandType.STARTFSG => Do(() => config[Fsg] = 1),
                    CommandType.FACTORYRESET => Do(() => Factory.CopyTo(config, 0)),
                    CommandType.STARTBTD or CommandType.Reset => Do(() => broadcasting = true),
                    CommandType.STOPBTD => Do(() => broadcasting = false),
                    CommandType.STARTSITE or CommandType.Save => Ok,
                    // A module key would need the maker's signature check, so no key is accepted here.
                    CommandType.MODULEKEY => Reply(HeaderType.Error, [verb, "invalid module key"]),
                    _ when verb == "OUTMASK" => Do(() => broadcasting = a is ["0", ..]),
                    _ when Query(HeaderType.FlashParams) => Reply(HeaderType.FlashParams, [flashes.Count, Math.Max(flashes.Count - 1, 0)]),
                    _ when Query(HeaderType.FlashData) => FlashData(Number(a[0], 0, int.MaxValue)),
                    _ when Query(HeaderType.TunnelSecretCode) => Reply(HeaderType.TunnelSecretCode, [tunnelCode]),
                    _ when Query(HeaderType.ModuleActList) => Reply(HeaderType.ModuleActList, modules.Select(m => (object)(int)m).ToArray()),
                    // Stand-in only, for tests: ALERT,level[,active flags hex[,status flags hex[,E-field]]] and
                    // FLASH,distance m,direction deg[,flags] (a flash now), MODULES[,module id...] (the active modules).
                    _ when verb == "ALERT" => Do(() => SetAlert(a)),
                    _ when verb == "MODULES" => Do(() => modules = a.Select(m => (ModulesEnum)Number(m, 0, 255)).ToArray()),
                    _ when verb == "FLASH" => Do(() => flashes.Add((WholeMilliseconds(DateTime.UtcNow), int.Parse(a[0], Inv), int.Parse(a[1], Inv), a.Length > 2 ? a[2] : "0"))),
                    _ => Reply(HeaderType.Error, [cmd.Command, "unknown command"])
                };
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
            {
                return Reply(HeaderType.Error, [cmd.Command, "invalid arguments"]);
            }
        }
    }

    static string Reply(HeaderType header, object[] fields) =>
        string.Join(',', [header.GetHeaderType().Header, .. fields.Select(f => Convert.ToString(f, Inv))]);

    /// <summary>A flash time in whole milliseconds, as the server stores it, so a flash seen live and reloaded is one.</summary>
    static DateTime WholeMilliseconds(DateTime time) => new(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);

    static string Do(Action action)
    {
        action();
        return Ok;
    }

    static int Number(string text, int min, int max)
    {
        var value = int.Parse(text, Inv);
        return value >= min && value <= max ? value : throw new FormatException("Out of range: " + text);
    }

    /// <summary>
    /// Stores the values only when all of them parse.
    /// </summary>
    string Set(int start, string[] values, int count)
    {
        if (values.Length != count)
            throw new FormatException($"Expected {count} values");
        values.Select(v => double.Parse(v, Inv))
            .Select(v => double.IsFinite(v) ? v : throw new FormatException("Not a finite value"))
            .ToArray().CopyTo(config, start);
        return Ok;
    }

    string FlashData(int index) => index < flashes.Count
        ? Reply(HeaderType.FlashData, [index, flashes[index].Time.ToString("ddMMyy,HHmmss.fffff", Inv), flashes[index].Distance, flashes[index].Direction, flashes[index].Flags])
        : Reply(HeaderType.FlashData, [index, "000000", 0, 0, 0, 0]);

    void SetAlert(string[] a)
    {
        var level = (AlertLevel)Number(a[0], 0, 3);
        var active = a.Length > 1 ? ushort.Parse(a[1], NumberStyles.HexNumber, Inv) : activeFlags;
        var status = a.Length > 2 ? ushort.Parse(a[2], NumberStyles.HexNumber, Inv) : statusFlags;
        (alert, activeFlags, statusFlags, eField) = (level, active, status, a.Length > 3 ? int.Parse(a[3], Inv) : eField);
    }
}
