using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using MQTTnet;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace LightningEye.Server.Tests;

/// <summary>
/// The sensor's data and configuration through the real server, its MQTT client and the sensor stand-in.
/// </summary>
[Collection(nameof(ServerCollection))]
public class SensorDataTests(ServerFixture server)
{
    private const string SensorId = "LE0001";
    /// <summary>
    /// Bounds both helpers: Until stops polling after this long, and Next cancels its channel read.
    /// A lost message therefore fails the test after a minute instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task Broadcasts_AreStoredAndServedAsLatestHistoryMainAndExport()
    {
        // LoginAsync binds each client to a loopback source address of its own, so logins across
        // the collection don't share the per-address login limit.
        var http = await server.LoginAsync("Local", "local");
        server.Sensor.StandardInput.WriteLine("FLASH,4200,180");

        // History is polled because the flash reaches storage only after going through the serial
        // bridge. The predicate skips broadcasts that lack this flash.
        var history = await Until(async () => await http.GetFromJsonAsync<Broadcast[]>($"/api/data/{SensorId}/history?windowMinutes=60"),
            h => h!.Any(b => b.Flashes.Any(f => f.DistanceMeters == 4200)));
        // Single throws if two stored flashes have distance 4200, so this also checks that the
        // flash was stored only once.
        Assert.Equal(180, history!.SelectMany(b => b.Flashes).Single(f => f.DistanceMeters == 4200).DirectionDegrees);

        var latest = await http.GetFromJsonAsync<Broadcast>($"/api/data/{SensorId}/latest");
        Assert.Equal(SensorId, latest!.SensorId);

        // The main view uses a 30 minute window, narrower than history's 60. It must still hold
        // the flash, a last flash and a non-empty electric field trend.
        var main = await http.GetFromJsonAsync<MainData>($"/api/data/{SensorId}/main?windowMinutes=30");
        Assert.Contains(main!.Flashes!, f => f.DistanceMeters == 4200);
        Assert.NotNull(main.LastFlash);
        Assert.NotEmpty(main.ElectricFieldTrend!);

        // Export returns one JSON document per string; each document is parsed on its own and its
        // Flashes array searched for the distance.
        var lines = await http.GetFromJsonAsync<string[]>($"/api/data/{SensorId}/export?excludeNonFlashData=true");
        Assert.Contains(lines!, l => JsonDocument.Parse(l).RootElement.GetProperty("Flashes").EnumerateArray()
            .Any(f => f.GetProperty("DistanceMeters").GetInt32() == 4200));
        // A sensor the server has never seen answers 204 No Content, not an error.
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync("/api/data/NOSENSOR/main")).StatusCode);
    }

    [Fact]
    public async Task StatusFlags_RaiseALightningNotification()
    {
        var http = await server.LoginAsync("Local", "local");
        server.Sensor.StandardInput.WriteLine("ALERT,2,0001,0004");
        try
        {
            await Until(async () => await http.GetFromJsonAsync<Notification[]>("/api/notifications"),
                n => n!.Any(x => x.SensorId == SensorId && x.Flag == SystemLevelStatusFlags.Flag3));
        }
        finally
        {
            // Clears the flags even when the wait timed out, because the other tests in the
            // collection read the same sensor.
            server.Sensor.StandardInput.WriteLine("ALERT,0,0000,0000");
        }
    }

    [Fact]
    public async Task ClientBatch_ReachesTheSensorAndTheNextConfigHoldsTheNewValue()
    {
        // The client is disposed through the discard when the test ends.
        var (client, messages, clientId) = await ConnectAdminAsync();
        using var _ = client;

        // Asks the sensor for the range thresholds 9, 18, 27 and 36 in a single-command batch.
        var update = await RunBatchAsync(client, messages, clientId, SensorCommand.From(CommandType.LightningSettings_Radius, 9, 18, 27, 36));

        Assert.Equal(ConfigChangeState.Completed, update.State);
        Assert.Equal(SensorCommandResult.Success, Assert.Single(update.Commands).Result);
        // The sensor config topic is retained, so the subscription may first deliver the older
        // config. Next skips it until the thresholds match.
        await Next<SensorSettings>(messages, MqttTopicHelper.SensorConfigTopic(SensorId),
            s => s.SysConfig!.RangeDistanceThresholds == new RangeDistanceThresholds(9, 18, 27, 36));
    }

    [Fact]
    public async Task DiagnosticRequest_ReturnsTheSensorsLines()
    {
        var (client, messages, clientId) = await ConnectAdminAsync();
        using var _ = client;

        // One diagnostic command; the finished update carries the sensor's reply lines on its
        // commands.
        var update = await RunBatchAsync(client, messages, clientId, SensorCommand.From(CommandType.Diagnostic));

        Assert.Equal(ConfigChangeState.Completed, update.State);
        Assert.Contains(update.Commands, c => c.Response?.RawData == "SYSUID,SN0001");
        // [^1] takes the last command in the update's list.
        Assert.Equal("STARTBTD1", update.Commands[^1].ToCommandString());
    }

    /// <summary>
    /// Publishes the batch as the client app does and returns the operation's final update.
    /// </summary>
    private static async Task<ConfigChangeUpdate> RunBatchAsync(IMqttClient client, Channel<MqttApplicationMessage> messages, string clientId,
                                                                params SensorCommand[] commands)
    {
        // The payload is the JSON array of commands, and the client's response topic travels with
        // it. BuildMqttPublishMessage accepts a response topic only on topics such as server
        // config.
        await client.PublishAsync(MqttTopicHelper.BuildMqttPublishMessage(MqttTopicHelper.ServerSensorConfigTopic(SensorId),
            JsonSerializer.Serialize(commands), MqttTopicHelper.ResponseTopic(clientId)));

        // The first message on the response topic is the acceptance, whatever it holds; its
        // operation id names the state topic to follow.
        var accepted = await Next<ConfigChangeUpdate>(messages, MqttTopicHelper.ResponseTopic(clientId), _ => true);
        // Matching on this operation's own topic ignores retained updates of earlier operations
        // that the '+' subscription delivers. Any state at or past Completed ends the wait.
        return await Next<ConfigChangeUpdate>(messages, MqttTopicHelper.ServerSensorConfigOperationStateTopic(SensorId, accepted.OperationId),
            u => u.State >= ConfigChangeState.Completed);
    }

    /// <summary>
    /// An ADMIN's MQTT client over WebSocket, subscribed as the client app is, once the sensor is known.
    /// </summary>
    private async Task<(IMqttClient, Channel<MqttApplicationMessage>, string)> ConnectAdminAsync()
    {
        // Waits until the server lists the sensor over IPC before connecting.
        await Until(async () => await server.Ipc.GetFromJsonAsync<string[]>("/ipc/sensor"), s => s!.Contains(SensorId));
        var http = await server.LoginAsync("Admin", "admin");
        // Eight hex characters of a GUID make the client id, and so the response topic, distinct
        // for each test.
        var clientId = "test-" + Guid.NewGuid().ToString("N")[..8];
        var messages = Channel.CreateUnbounded<MqttApplicationMessage>();
        var client = new MqttClientFactory().CreateMqttClient();
        // Registered before any subscription, so retained messages sent on subscribe are not
        // missed. Every message lands in the channel, and Next filters by topic.
        client.ApplicationMessageReceivedAsync += e => messages.Writer.WriteAsync(e.ApplicationMessage).AsTask();
        // Connects over WebSocket to /mqtt on the HTTPS port; the MQTT password is the Admin
        // login's bearer access token.
        await client.ConnectAsync(new MqttClientOptionsBuilder()
            .WithWebSocketServer(o => o.WithUri($"wss://127.0.0.1:{server.HttpsPort}/mqtt"))
            .WithTlsOptions(t => t.UseTls().WithCertificateValidationHandler(_ => true))
            .WithClientId(clientId)
            .WithCredentials("Admin", http.DefaultRequestHeaders.Authorization!.Parameter)
            .Build());
        // The '+' segment covers the state topic of every operation id.
        foreach (var topic in new[]
                 {
                     MqttTopicHelper.ResponseTopic(clientId), MqttTopicHelper.SensorConfigTopic(SensorId),
                     MqttTopicHelper.ServerSensorConfigOperationStateTopic(SensorId, "+")
                 })
            await client.SubscribeAsync(MqttTopicHelper.BuildMqttSubscribeFilter(topic));
        return (client, messages, clientId);
    }

    private static async Task<T> Next<T>(Channel<MqttApplicationMessage> messages, string topic, Func<T, bool> match)
    {
        // Cancels a read still waiting after Patience; ReadAsync then throws and the test fails.
        using var timeout = new CancellationTokenSource(Patience);
        while (true)
        {
            var message = await messages.Reader.ReadAsync(timeout.Token);
            // Messages on other topics, null payloads and values the predicate rejects are
            // consumed and dropped, so they are lost to any later call.
            if (message.Topic == topic && JsonSerializer.Deserialize<T>(message.ConvertPayloadToString()) is { } value && match(value))
                return value;
        }
    }

    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // read runs once before the first check, so done is always tested at least once. Each
        // further attempt comes 250 ms after the last.
        var deadline = DateTime.UtcNow + Patience;
        var value = await read();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            value = await read();
        }

        // Fails with a message when the deadline passed without done holding.
        Assert.True(done(value), "Timed out waiting");
        return value;
    }
}
