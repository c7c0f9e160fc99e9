using System.Collections.Concurrent;
using System.Text.Json;
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Components.ServerAPI;

/// <summary>
/// The server's own MQTT client (client id and user "server-api", the broker's SERVER role). It asks
/// a sensor through its serial bridge: one command at a time, answered on "server-api/response".
/// It stores the sensors' broadcasts, publishes each sensor's configuration on sensor/{id}/config
/// and runs the clients' config changes sent on server/{id}/config.
/// </summary>
public class ServerApiMqttService(
    ICertificateProvider certificateProvider,
    ISecretService secretService,
    IHealthService healthService,
    INotificationService notificationService,
    IServiceScopeFactory scopeFactory,
    IHostApplicationLifetime lifetime,
    ILogger<ServerApiMqttService> logger) : IHostedService
{
    // The bridge gives up after its send timeout (10 s) and response timeout (5 s).
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private IMqttClientService? _client;
    private TaskCompletionSource<SensorData>? _pendingReply;
    // Config changes run one at a time, each as a whole.
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly ConcurrentDictionary<string, SensorSettings> _settings = new();
    private readonly ConcurrentDictionary<string, FlashRecoveryOperation> _recoveries = new();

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
        await _client.SubscribeAsync(MqttTopicHelper.SensorBroadcastTopic("+"), BroadcastReceived, cancellationToken);
        await _client.SubscribeAsync(MqttTopicHelper.DiscoveryTopic(), DiscoveryReceived, cancellationToken);
        await _client.SubscribeAsync(MqttTopicHelper.ServerSensorConfigTopic("+"), ConfigChangeRequested, cancellationToken);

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

    /// <summary>
    /// The configuration last published for the sensor, or null before its first query.
    /// </summary>
    public SensorSettings? GetSettings(string sensorId) => _settings.GetValueOrDefault(sensorId);

    // The client hands messages over one at a time and waits for each handler, so work that waits
    // for the sensor's replies runs apart from it.
    private void RunInBackground(string what, Func<CancellationToken, Task> work) => _ = Task.Run(async () =>
    {
        try
        {
            await work(lifetime.ApplicationStopping);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "{What} failed", what);
        }
    });

    private static string SensorIdOf(string topic) => topic.Split('/')[1];

    #region Sensor data

    private async Task BroadcastReceived(string topic, string message, string? responseTopic, string? clientId, string? username)
    {
        try
        {
            var broadcast = JsonSerializer.Deserialize<Broadcast>(message);
            if (broadcast?.SensorId is not { } sensorId)
                return;

            using (var scope = scopeFactory.CreateScope())
            {
                var store = scope.ServiceProvider.GetRequiredService<ISensorDataStore>();
                var broadcastId = await store.AddBroadcastAsync(broadcast);
                await store.InsertIgnoreFlashesAsync(broadcast.Flashes, broadcastId);

                // The sensor counts its flashes: with more new ones than the broadcast carries, some
                // were missed, so all the new ones are read back by index (stored ones are ignored).
                var state = await store.GetFlashStateAsync(sensorId);
                var newFlashes = broadcast.FlashCount - (state?.CurrentFlashCount ?? broadcast.FlashCount);
                if (newFlashes > broadcast.Flashes.Length)
                    RecoverFlashes(sensorId, broadcast.FlashIndex - newFlashes + 1, newFlashes);

                await store.UpsertFlashStateAsync(new FlashParams
                {
                    SensorId = sensorId,
                    CurrentFlashCount = broadcast.FlashCount,
                    CurrentFlashIndex = broadcast.FlashIndex
                });
            }

            await notificationService.ProcessBroadcastAsync(broadcast);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Broadcast on {Topic} not stored: {Message}", topic, message);
        }
    }

    private void RecoverFlashes(string sensorId, int firstIndex, int count)
    {
        var header = HeaderType.FlashData.GetHeaderType().Command;
        var recovery = new FlashRecoveryOperation(
            Enumerable.Range(firstIndex, count).Select(i => SensorCommand.Parse($"{header},{i}?")).ToArray(),
            async (operation, ct) =>
            {
                var pending = ((FlashRecoveryOperation)operation).PendingFlashes;
                pending.AddRange(operation.Commands.Select(c => c.Response).OfType<FlashData>().OrderBy(f => f.DateTime));
                using var scope = scopeFactory.CreateScope();
                var stored = await scope.ServiceProvider.GetRequiredService<ISensorDataStore>().InsertIgnoreFlashesAsync(pending, ct: ct);
                logger.LogInformation("Recovered {Count} flashes of sensor {SensorId}", stored, sensorId);
            });

        // One recovery at a time per sensor.
        if (!_recoveries.TryAdd(sensorId, recovery))
            return;
        RunInBackground("Flash recovery", async ct =>
        {
            try
            {
                await RunAsync(sensorId, recovery, null, ct);
            }
            finally
            {
                _recoveries.TryRemove(sensorId, out _);
            }
        });
    }

    #endregion

    #region Sensor configuration

    private Task DiscoveryReceived(string topic, string message, string? responseTopic, string? clientId, string? username)
    {
        try
        {
            foreach (var sensorId in JsonSerializer.Deserialize<SensorDiscovery>(message)?.SensorIds ?? [])
                RunInBackground("Configuration query", ct => PublishConfigAsync(sensorId, new SensorConfigChangeOperation([]), ct));
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "Unreadable discovery: {Message}", message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the sensor's configuration and publishes it, retained, on sensor/{id}/config. Returns
    /// false when the sensor did not give it.
    /// </summary>
    private async Task<bool> PublishConfigAsync(string sensorId, SensorConfigChangeOperation original, CancellationToken ct)
    {
        original.HasFollowUpQueued = true;
        var published = false;
        var query = new SysConfigQueryOperation(original, async (operation, token) =>
        {
            if (operation.Commands[0].Response is not SysConfig sysConfig)
                return;

            var modules = await SendCommandAsync(sensorId, SensorCommand.Parse(HeaderType.ModuleActList.GetHeaderType().Command + "?"), token) as ActiveModuleList;
            var settings = new SensorSettings(sysConfig, modules ?? new ActiveModuleList { SensorId = sensorId });
            var result = await _client!.PublishAsync(MqttTopicHelper.SensorConfigTopic(sensorId), JsonSerializer.Serialize(settings));
            _settings[sensorId] = settings;
            published = result.IsSuccess;
        });

        for (var attempt = 0; !published && attempt <= query.MaxRetries; attempt++)
            await RunAsync(sensorId, query, null, ct);

        if (!published)
            logger.LogWarning("The configuration of sensor {SensorId} could not be read", sensorId);
        return published;
    }

    private Task ConfigChangeRequested(string topic, string message, string? responseTopic, string? clientId, string? username)
    {
        try
        {
            if (JsonSerializer.Deserialize<SensorCommand[]>(message) is { Length: > 0 } commands)
                RunInBackground("Config change", ct => RunConfigChangeAsync(SensorIdOf(topic), commands, responseTopic, username, ct));
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "Unreadable config change on {Topic}: {Message}", topic, message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a client's batch as one operation: the first update answers on the requester's response
    /// topic, the others go to server/{id}/config/ops/{opId}/update, the last in a final state
    /// (Completed, CompletedWithWarnings or Failed); then the configuration is published again.
    /// A Diagnostic command runs the diagnostic command files instead, and RequestConfig publishes
    /// the configuration.
    /// </summary>
    private async Task RunConfigChangeAsync(string sensorId, SensorCommand[] commands, string? responseTopic, string? username, CancellationToken ct)
    {
        var change = new SensorConfigChangeOperation(commands, username);
        SensorCommandsOperation operation = change;
        if (commands.Any(c => c.Type == CommandType.Diagnostic))
        {
            var sysConfig = GetSettings(sensorId)?.SysConfig;
            operation = await DiagnosticFileOperation.CreateFromFilesAsync(new DiagnosticCommandsConfig(),
                sysConfig?.FSGConnectionStatus > 0, sysConfig?.DirectionFinder.ConnectionStatus > 0);
        }

        logger.LogInformation("Config change {OperationId} for sensor {SensorId} by {Username}: {Commands}", operation.OperationId, sensorId,
            username, string.Join("; ", operation.Commands.Select(c => c.Type == CommandType.Unknown ? c.ToCommandString() : c.Type.ToString())));

        Task PublishUpdateAsync(ConfigChangeState state, string? topic = null) => _client!.PublishAsync(
            topic ?? MqttTopicHelper.ServerSensorConfigOperationStateTopic(sensorId, operation.OperationId),
            JsonSerializer.Serialize(new ConfigChangeUpdate(operation.OperationId, state, operation.Commands,
                operation is DiagnosticFileOperation diagnostic && state >= ConfigChangeState.Completed ? diagnostic.BuildResult() : null)));

        if (responseTopic is not null)
            await PublishUpdateAsync(ConfigChangeState.Accepted, responseTopic);

        await _operationLock.WaitAsync(ct);
        try
        {
            await PublishUpdateAsync(ConfigChangeState.Started);
            await RunAsync(sensorId, operation, () => PublishUpdateAsync(ConfigChangeState.Started), ct, change);

            var succeeded = operation.Commands.Count(c => c.Result == SensorCommandResult.Success);
            await PublishUpdateAsync(succeeded == operation.Commands.Length ? ConfigChangeState.Completed
                : succeeded > 0 ? ConfigChangeState.CompletedWithWarnings : ConfigChangeState.Failed);

            if (!change.HasFollowUpQueued)
                await PublishConfigAsync(sensorId, change, ct);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Sends the operation's commands in order, each with its reply and result, then runs its
    /// completion callback. A command fails without a reply, or with an error reply except in a
    /// diagnostic, which records whatever the sensor answers.
    /// </summary>
    private async Task RunAsync(string sensorId, SensorCommandsOperation operation, Func<Task>? progress, CancellationToken ct,
                                SensorConfigChangeOperation? change = null)
    {
        foreach (var command in operation.Commands)
        {
            command.Result = SensorCommandResult.InProgress;
            if (command.Type == CommandType.RequestConfig)
            {
                command.Result = await PublishConfigAsync(sensorId, change ?? new SensorConfigChangeOperation([]), ct)
                    ? SensorCommandResult.Success
                    : SensorCommandResult.Failed;
            }
            else
            {
                command.Response = await SendCommandAsync(sensorId, command, ct);
                command.Result = command.Response is null || command.Response.Type == HeaderType.Error && operation is not DiagnosticFileOperation
                    ? SensorCommandResult.Failed
                    : SensorCommandResult.Success;
            }

            if (progress is not null)
                await progress();
        }

        if (operation.OnCompleted is not null)
            await operation.OnCompleted(operation, ct);
    }

    #endregion
}
