// Stand-in for the lightning sensor device, which cannot be had here. Usage:
//   SensorStandIn [--link /tmp/ttyLE0] [--id LE0001] [--serial SN0001]
// It opens a pseudo-terminal, links its slave end at the path for the server (SerialBridge:PortName, with
// SerialBridge:DtrRtsEnable=false), broadcasts STATUS about every second while the port is open and answers each
// command line. Lines on standard input are handled the same way, with the reply printed, so a test can drive it,
// e.g. "ALERT,2" or "FLASH,4200,180".
using System.Runtime.InteropServices;
using Galdetix.LightningEye.Shared.Helpers;
using SensorStandIn;

string Option(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

var linkPath = Option("--link", "/tmp/ttyLE0");
var sensor = new Sensor(Option("--id", "LE0001"), Option("--serial", "SN0001"));
var pty = new Pty(linkPath);
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => pty.Dispose());
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => pty.Dispose());
Console.WriteLine($"Sensor stand-in on {pty.SlaveName}, linked at {linkPath}");

_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
    do
    {
        if (pty.Listening && sensor.Broadcast() is { } status)
            pty.Write(Utils.ToSerial(status));
    } while (await timer.WaitForNextTickAsync());
});

_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
        if (sensor.Handle(line) is { } reply)
            Console.WriteLine(reply);
});

foreach (var line in pty.ReadLines())
    if (sensor.Handle(Utils.FromSerial(line)) is { } reply)
        pty.Write(Utils.ToSerial(reply));
