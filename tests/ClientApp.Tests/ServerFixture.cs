using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Galdetix.LightningEye.ClientApp;
using Galdetix.LightningEye.ClientApp.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using UXDivers.Navigation.Avalonia.Helpers;

namespace ClientApp.Tests;

/// <summary>
/// The real server on Kestrel (data in a temporary folder, HTTPS port picked free, discovery on the client's
/// fixed UDP port 9999) reading the sensor stand-in (sensor LE0001, serial SN0001) on a pseudo-terminal; the
/// broker port, the discovery port and the IPC socket are fixed, so no other server may run meanwhile.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string DataPath = Directory.CreateTempSubdirectory("lightning-eye-client-").FullName;
    public readonly int HttpsPort = FreePort();
    public readonly WebApplicationFactory<Program> Factory = new();

    /// <summary>The sensor stand-in's process; lines written to its standard input drive it.</summary>
    public readonly Process Sensor;

    /// <summary>The server's address, as the client's ApiBaseUrlService holds it.</summary>
    public string BaseUrl => $"https://localhost:{HttpsPort}";

    /// <summary>The client keeps its remembered server and settings under the user's data folder: a temporary one here.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lightning-eye-user-").FullName);

    public ServerFixture()
    {
        var sensorPort = Path.Combine(DataPath, "ttyLE0");
        Sensor = Process.Start(new ProcessStartInfo("dotnet", ["SensorStandIn.dll", "--link", sensorPort])
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        // The stand-in prints its first line once the port is linked.
        Sensor.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("SerialBridge__PortName", sensorPort);
        Environment.SetEnvironmentVariable("SerialBridge__DtrRtsEnable", "false");
        Environment.SetEnvironmentVariable("Paths__DataPath", DataPath);
        Environment.SetEnvironmentVariable("ServerApi__Database__DataPath", DataPath);
        Environment.SetEnvironmentVariable("ServerApi__HttpsPort", HttpsPort.ToString());
        Environment.SetEnvironmentVariable("ServerApi__LocalTunnelPort", FreePort().ToString());
        Environment.SetEnvironmentVariable("Discovery__UdpPort", "9999");
        // The client's remote address for any serial number (its appsettings.json names port 5001).
        Environment.SetEnvironmentVariable("RemoteAccess__UrlTemplate", BaseUrl);

        Factory.UseKestrel();
        try
        {
            Factory.StartServer();
        }
        catch
        {
            // Dispose does not run when the constructor throws, and the stand-in would outlive the run.
            Sensor.Kill();
            throw;
        }
    }

    /// <summary>
    /// A new client, wired by App.axaml.cs's own host builder, made the ServiceLocator's provider (the views
    /// resolve through it) and with the App's one-time shell start reset, so a new MainWindow starts it again.
    /// With <paramref name="pointAtServer"/> the server address is set as discovery would set it.
    /// </summary>
    public IServiceProvider CreateClientServices(bool pointAtServer = true)
    {
        var services = NewClientServices();
        if (pointAtServer)
            services.GetRequiredService<IApiBaseUrlService>().SetBaseUrl(BaseUrl, isRemote: false);
        return services;
    }

    /// <summary>The same, with no server chosen.</summary>
    public static IServiceProvider NewClientServices()
    {
        var builder = (IHostBuilder)typeof(App).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        var services = builder.Build().Services;
        ServiceLocator.Initialize(services);
        typeof(App).GetField("_isShellInitialized", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        return services;
    }

    private static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        Factory.Dispose();
        Sensor.Kill();
        Sensor.WaitForExit();
        Directory.Delete(DataPath, recursive: true);
    }
}

[CollectionDefinition(nameof(ServerCollection))]
public class ServerCollection : ICollectionFixture<ServerFixture>;
