using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Galdetix.LightningEye.ServerApp;
using Galdetix.LightningEye.Shared.Helpers;

[assembly: AvaloniaTestApplication(typeof(ServerApp.Tests.TestServer))]
// One app, window and server for all tests, as in one run of the program.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ServerApp.Tests.DeclarationOrderer", "ServerApp.Tests")]

namespace ServerApp.Tests;

/// <summary>
/// Starts, before the app is built, what the ServerApp works with: the sensor stand-in on a pseudo-terminal, the
/// real server registered as the service LE_Server with the sc.exe stand-in (services kept in a temporary folder),
/// with its data and ports of its own, and the TunnelAPI stand-in. The server's IPC socket and broker port are
/// fixed: run these tests under flock /tmp/lightning-server.lock, as the server's tests.
/// </summary>
public static class TestServer
{
    public const string ServiceName = "LE_Server";
    public static readonly string DataPath = Directory.CreateTempSubdirectory("serverapp-tests-").FullName;
    /// <summary>ServerSettings:ServerPath, where the app writes config.json.</summary>
    public static readonly string ServerPath = Path.Combine(DataPath, "server");
    public static readonly string SensorPort = Path.Combine(DataPath, "ttyLE0");
    public static readonly int TunnelApiPort = FreePort();
    /// <summary>What the TunnelAPI stand-in has logged.</summary>
    public static readonly ConcurrentQueue<string> TunnelApiLog = new();

    private static string _repo = "";
    private static string _configuration = "";
    private static Process? _sensor;
    private static Process? _tunnelApi;

    public static readonly HttpClient Ipc = new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var pipe = new NamedPipeClientStream(".", "LightningEye.Pipe", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ct);
            return pipe;
        }
    }) { BaseAddress = new Uri("http://localhost"), Timeout = TimeSpan.FromSeconds(10) };

    public static AppBuilder BuildAvaloniaApp()
    {
        Start();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    private static void Start()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();

        _sensor = Process.Start(new ProcessStartInfo("dotnet", ["SensorStandIn.dll", "--link", SensorPort])
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        _sensor.StandardOutput.ReadLine();

        _repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(_repo, "LightningEye.sln"))) _repo = Path.GetDirectoryName(_repo.TrimEnd('/'))!;
        _configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

        Environment.SetEnvironmentVariable("PATH", $"{Path.Combine(_repo, "stubs", "sc")}:{Environment.GetEnvironmentVariable("PATH")}");
        Environment.SetEnvironmentVariable("SC_STANDIN_DIR", Path.Combine(DataPath, "services"));
        Environment.SetEnvironmentVariable("ServerSettings__ServerPath", ServerPath);
        Environment.SetEnvironmentVariable("TunnelApiSettings__BaseUrl", $"http://127.0.0.1:{TunnelApiPort}");
        Environment.SetEnvironmentVariable("TunnelApiSettings__AllowLegacyHashFallback", "false");
        // The server's settings, inherited by the service's command.
        Environment.SetEnvironmentVariable("SerialBridge__PortName", SensorPort);
        Environment.SetEnvironmentVariable("SerialBridge__DtrRtsEnable", "false");
        Environment.SetEnvironmentVariable("Paths__DataPath", DataPath);
        Environment.SetEnvironmentVariable("ServerApi__Database__DataPath", DataPath);
        Environment.SetEnvironmentVariable("ServerApi__HttpsPort", FreePort().ToString());
        Environment.SetEnvironmentVariable("ServerApi__LocalTunnelPort", FreePort().ToString());
        Environment.SetEnvironmentVariable("Discovery__UdpPort", FreePort().ToString());

        StartTunnelApi();
        var server = Path.Combine(_repo, "Galdetix.LightningEye.Server", "bin", _configuration, "net10.0", "Galdetix.LightningEye.Server.dll");
        Sc($"create {ServiceName} binPath= \"dotnet {server}\"");
        Sc($"start {ServiceName}");
        WaitForServerAsync().Wait();
    }

    /// <summary>
    /// Runs the sc.exe stand-in as the app's ServiceHelper does, and returns its output (off the UI thread, which
    /// would otherwise wait on itself).
    /// </summary>
    public static string Sc(string args) => Task.Run(() => ProcessHelper.RunAsync("sc.exe", args, ignoreExitCode: true)).Result;

    /// <summary>
    /// Returns once the server answers over IPC with the stand-in's sensor.
    /// </summary>
    public static async Task WaitForServerAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                if (await Ipc.GetFromJsonAsync<string[]>("/ipc/sensor") is { Length: > 0 }) return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }

            if (DateTime.UtcNow > deadline) throw new TimeoutException("The server did not come up");
            await Task.Delay(300);
        }
    }

    public static Task<int> UnreadCountAsync() => Ipc.GetFromJsonAsync<int>("/ipc/server-notifications/unread-count");

    /// <summary>
    /// Starts the TunnelAPI stand-in at TunnelApiSettings:BaseUrl and returns once it listens.
    /// </summary>
    public static void StartTunnelApi()
    {
        var standIn = Path.Combine(_repo, "stubs", "TunnelApiStandIn", "bin", _configuration, "net10.0", "TunnelApiStandIn.dll");
        _tunnelApi = Process.Start(new ProcessStartInfo("dotnet", [standIn, "--urls", $"http://127.0.0.1:{TunnelApiPort}"])
        {
            RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        _tunnelApi.OutputDataReceived += (_, e) => { if (e.Data is not null) TunnelApiLog.Enqueue(e.Data); };
        _tunnelApi.BeginOutputReadLine();
        _tunnelApi.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, TunnelApiPort);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_tunnelApi.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public static void StopTunnelApi()
    {
        _tunnelApi?.Kill();
        _tunnelApi?.WaitForExit();
    }

    /// <summary>
    /// Ends what Start started; the test host may be ended soon after, so the quick steps go first.
    /// </summary>
    private static void Stop()
    {
        _tunnelApi?.Kill();
        _sensor?.Kill();
        try { Sc($"delete {ServiceName}"); Sc("delete LE_Tunnel"); } catch { }
    }

    private static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
