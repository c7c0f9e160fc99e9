/*
 * Checks what starting the shared server leaves behind: applied migrations, the seeded users and
 * the certificate chain. It then checks how the server answers on each channel: ping over HTTPS,
 * the UDP discovery reply, and the IPC routes for health, sensors and server notifications. The
 * last test checks that IPC routes answer only over the named pipe and API routes only over TCP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.Server.Data;
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Api;

namespace LightningEye.Server.Tests;

[Collection(nameof(ServerCollection))]
public class ServerStartTests(ServerFixture server)
{
    [Fact]
    public async Task Start_MigratesSeedsAndMakesCertificates()
    {
        // The database contexts and the user manager are resolved inside this scope and disposed
        // with it at the end of the test.
        using var scope = server.Factory.Services.CreateScope();
        var services = scope.ServiceProvider;

        Assert.Empty(await services.GetRequiredService<AuthDbContext>().Database.GetPendingMigrationsAsync());
        Assert.Empty(await services.GetRequiredService<AppDbContext>().Database.GetPendingMigrationsAsync());
        // The database file lies in the fixture's temporary folder, set through the
        // Paths__DataPath and ServerApi__Database__DataPath variables.
        Assert.True(File.Exists(Path.Combine(server.DataPath, "app.db")));

        var users = services.GetRequiredService<UserManager<AppUserEntity>>();
        var admin = await users.FindByNameAsync("Admin");
        var local = await users.FindByNameAsync("Local");
        // The seeded accounts keep the passwords that the other tests log in with.
        Assert.True(await users.CheckPasswordAsync(admin!, "admin"));
        Assert.True(await users.CheckPasswordAsync(local!, "local"));
        Assert.True(await users.IsInRoleAsync(admin!, "ADMIN"));

        var certificates = services.GetRequiredService<ICertificateProvider>();
        // The server certificate is issued by the generated CA: its issuer equals the CA's
        // subject.
        Assert.Equal(certificates.GetCaCertificate().Subject, certificates.GetServerCertificate().Issuer);
        // Signing access tokens needs the private key.
        Assert.True(certificates.GetJwtSigningCertificate().HasPrivateKey);
    }

    [Fact]
    public async Task Ping_AnswersOverHttps()
    {
        var response = await server.Tcp.GetAsync("/api/ping");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task Discovery_OffersTheHttpsPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The request carries a nonce. The reply must echo it and give the HTTPS port; whatever
        // follows the last colon is not checked.
        await udp.SendAsync(Encoding.ASCII.GetBytes("DISCOVER:nonce42"), new IPEndPoint(IPAddress.Loopback, server.UdpPort));

        // Ten seconds bound the wait, so a missing reply fails instead of hanging.
        var reply = await udp.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);

        Assert.StartsWith($"OFFER:nonce42:{server.HttpsPort}:", Encoding.ASCII.GetString(reply.Buffer));
    }

    [Fact]
    public async Task IpcHealth_ReportsTheBroker()
    {
        var health = await server.Ipc.GetFromJsonAsync<Health>("/ipc/health");

        Assert.Equal(HealthStatus.Healthy, health!.BrokerMqttHealth.BrokerStatus);
        Assert.NotNull(health.SerialReceiverHealth);
    }

    [Fact]
    public async Task IpcSensor_ListsTheSensorAndAsksItsIdentity()
    {
        // The bridge finds the stand-in and announces it on sensor/discovery.
        for (var i = 0; i < 200 && (await server.Ipc.GetFromJsonAsync<string[]>("/ipc/sensor"))!.Length == 0; i++)
            await Task.Delay(100);
        Assert.Equal(["LE0001"], (await server.Ipc.GetFromJsonAsync<string[]>("/ipc/sensor"))!);

        Assert.Equal("SN0001", await server.Ipc.GetFromJsonAsync<string>("/ipc/sensor/LE0001/sn"));
        var identity = await server.Ipc.GetFromJsonAsync<SensorIdentityResponse>("/ipc/sensor/LE0001/identity");
        Assert.Equal("SN0001", identity!.SerialNumber);
        // Only the presence of the secret code is checked, not its value.
        Assert.NotEmpty(identity.SecretCode);

        // An unknown sensor id gives 204 No Content on both routes.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Ipc.GetAsync("/ipc/sensor/LE404/sn")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Ipc.GetAsync("/ipc/sensor/LE404/identity")).StatusCode);
    }

    [Fact]
    public async Task IpcServerNotifications_RecordHealthChangesCountAndList()
    {
        // The server's own MQTT client connecting to the broker is a health change.
        var listed = new List<ServerNotification>();
        // At most 50 rounds of 100 ms. The list is fetched only while the unread count is above
        // zero, and what it returns is kept across rounds.
        for (var i = 0; i < 50 && !listed.Any(IsServerApiConnected); i++)
        {
            if (await server.Ipc.GetFromJsonAsync<int>("/ipc/server-notifications/unread-count") > 0)
                listed.AddRange((await server.Ipc.GetFromJsonAsync<ServerNotification[]>("/ipc/server-notifications"))!);
            await Task.Delay(100);
        }

        Assert.Contains(listed, IsServerApiConnected);
        // Listing marks them read (newer health changes may have come meanwhile).
        var again = (await server.Ipc.GetFromJsonAsync<ServerNotification[]>("/ipc/server-notifications"))!;
        // Only notifications already seen in the earlier lists are checked for IsRead.
        Assert.All(again.Where(n => listed.Any(l => l.Id == n.Id)), n => Assert.True(n.IsRead));

        // CurrentStatus holds an int, so the enum value is cast before comparing.
        static bool IsServerApiConnected(ServerNotification n) =>
            n.Type == ServerNotificationType.ServerApiMqttStatusChanged && n.CurrentStatus == (int)HealthStatus.Connected;
    }

    [Fact]
    public async Task IpcFilters_SeparateTheSocketFromTcp()
    {
        Assert.Equal(HttpStatusCode.OK, (await server.Ipc.GetAsync("/ipc/health")).StatusCode);
        // An IPC path over TCP and an API path over the pipe both answer 404, as if the route did
        // not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Tcp.GetAsync("/ipc/health")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Ipc.GetAsync("/api/ping")).StatusCode);
    }
}
