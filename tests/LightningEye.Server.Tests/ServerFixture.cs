using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;
using Galdetix.LightningEye.Shared.Models;

namespace LightningEye.Server.Tests;

/// <summary>
/// The real server on Kestrel, with its data in a temporary folder and its ports picked free, reading the
/// sensor stand-in (sensor LE0001, serial SN0001) on a pseudo-terminal; the broker port and the IPC socket are
/// fixed, so no other server may run meanwhile.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string DataPath = Directory.CreateTempSubdirectory("lightning-eye-").FullName;
    public readonly int HttpsPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
    public readonly int UdpPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
    /// <summary>The plain HTTP port the remote-access tunnel forwards to; it counts as remote.</summary>
    public readonly int TunnelPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
    public readonly WebApplicationFactory<Program> Factory = new();

    /// <summary>The sensor stand-in's process; lines written to its standard input drive it.</summary>
    public readonly Process Sensor;

    /// <summary>HTTPS over TCP to the loopback address.</summary>
    public readonly HttpClient Tcp;

    /// <summary>HTTP over the IPC channel, connected the way ServerApp connects.</summary>
    public readonly HttpClient Ipc = new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var pipe = new NamedPipeClientStream(".", "LightningEye.Pipe", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ct);
            return pipe;
        }
    }) { BaseAddress = new Uri("http://localhost") };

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
        Environment.SetEnvironmentVariable("ServerApi__LocalTunnelPort", TunnelPort.ToString());
        Environment.SetEnvironmentVariable("Discovery__UdpPort", UdpPort.ToString());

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

        Tcp = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{HttpsPort}")
        };
    }

    private int _clients = 1;

    /// <summary>
    /// A client of the HTTPS port (or of the tunnel port) from a loopback address of its own, 127.0.0.2 and
    /// on, since the login rate limit counts per address.
    /// </summary>
    public HttpClient NewClient(bool tunnel = false)
    {
        var n = Interlocked.Increment(ref _clients);
        var source = new IPEndPoint(new IPAddress([127, 0, (byte)(n / 256), (byte)(n % 256)]), 0);
        return new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } },
            ConnectCallback = async (context, ct) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(source);
                await socket.ConnectAsync(context.DnsEndPoint, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
        }) { BaseAddress = new Uri(tunnel ? $"http://127.0.0.1:{TunnelPort}" : $"https://127.0.0.1:{HttpsPort}") };
    }

    /// <summary>Logs in over HTTPS; the client sends the access token.</summary>
    public async Task<HttpClient> LoginAsync(string user, string password)
    {
        var client = NewClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(user, password));
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.Token.AccessToken);
        return client;
    }

    private static int FreePort(SocketType socketType, ProtocolType protocolType)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        Tcp.Dispose();
        Ipc.Dispose();
        Factory.Dispose();
        Sensor.Kill();
        Sensor.WaitForExit();
        Directory.Delete(DataPath, recursive: true);
    }
}

[CollectionDefinition(nameof(ServerCollection))]
public class ServerCollection : ICollectionFixture<ServerFixture>;
