using System.Text.Json;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Components.ServerAPI;

/// <summary>
/// The server's own MQTT client (client id and user "server-api", the broker's SERVER role). It asks
/// a sensor through its serial bridge: one command at a time, answered on "server-api/response".
/// </summary>
public class ServerApiMqttService(
    ICertificateProvider certificateProvider,
    ISecretService secretService,
    IHealthService healthService,
    IHostApplicationLifetime lifetime,
    ILogger<ServerApiMqttService> logger) : IHostedService
{
    // The bridge gives up after its send timeout (10 s) and response timeout (5 s).
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private IMqttClientService? _client;
    private TaskCompletionSource<SensorData>? _pendingReply;

    private static string ClientId => Constants.ServerMqttAuthConfig.ClientId;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var auth = Constants.ServerMqttAuthConfig;
        if (!secretService.Ensure(auth.Target, auth.Username, out var credential))
        {
            logger.LogError("MQTT credentials for {Username} could not be created or loaded.", auth.Username);
            return;
        }

        _client = new MqttClientService(certificateProvider, logger, auth.BrokerAddress, auth.BrokerPort, credential.Username, credential.Password);
        _client.ClientConnected += () =>
        {
            healthService.UpdateServerApiMqttHealth(HealthStatus.Connected);
            return Task.CompletedTask;
        };
        _client.ClientDisconnected += () => healthService.UpdateServerApiMqttHealth(HealthStatus.Disconnected);

        await _client.SubscribeAsync(MqttTopicHelper.ResponseTopic(ClientId), ResponseReceived, cancellationToken);

        // The broker's endpoints listen once the server has started.
        lifetime.ApplicationStarted.Register(() => _ = _client.ConnectAsync(ClientId));
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_client is not null)
            await _client.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Sends the command to the sensor and returns its reply, or null when the sensor can't be
    /// reached or doesn't answer in time.
    /// </summary>
    public async Task<SensorData?> SendCommandAsync(string sensorId, SensorCommand command, CancellationToken ct)
    {
        if (_client is null)
            return null;

        await _commandLock.WaitAsync(ct);
        try
        {
            var reply = new TaskCompletionSource<SensorData>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingReply = reply;

            await _client.ConnectAsync(ClientId, ct);
            var result = await _client.PublishAsync(MqttTopicHelper.SensorCommandTopic(sensorId, command.Role),
                                                    JsonSerializer.Serialize(command),
                                                    MqttTopicHelper.ResponseTopic(ClientId));
            if (!result.IsSuccess)
            {
                logger.LogWarning("Command {Command} for sensor {SensorId} was not delivered: {Reason}", command.Command, sensorId, result.ReasonCode);
                return null;
            }

            return await reply.Task.WaitAsync(ReplyTimeout, ct);
        }
        catch (TimeoutException)
        {
            logger.LogWarning("Sensor {SensorId} did not answer {Command}", sensorId, command.Command);
            return null;
        }
        finally
        {
            _pendingReply = null;
            _commandLock.Release();
        }
    }

    private Task ResponseReceived(string topic, string message, string? responseTopic, string? clientId, string? username)
    {
        try
        {
            // The bridge also forwards unsolicited frames; as for the bridge, only an error among them
            // answers the command.
            var data = JsonSerializer.Deserialize<SensorData>(message);
            if (data is not null && (data.Type == HeaderType.Error || !data.Type.IsUnsolicited()))
                _pendingReply?.TrySetResult(data);
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "Unreadable sensor reply on {Topic}: {Message}", topic, message);
        }

        return Task.CompletedTask;
    }
}
