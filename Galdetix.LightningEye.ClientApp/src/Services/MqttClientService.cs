/*
 * Keeps one MQTT-over-WebSocket connection to the broker for the logged-in user, finds out which
 * sensors exist, and turns their messages into events for the UI. A login calls
 * ConnectAndSubscribeDiscoveryAsync, which connects with the user's access token, subscribes to
 * the discovery topic and then waits until OnApplicationMessageReceivedAsync completes
 * _connectionTcs. That happens when a sensor config arrives or when discovery lists no sensors.
 * Discovery subscribes each sensor's broadcast and config topics, and a one-shot timer asks the
 * server for config if none comes. Disconnects after a session was up start a delayed reconnect
 * loop with backoff and a token refresh, which OnLoggedOut switches off.
 */
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// MQTT client service implementation using MQTTnet library.
/// Handles connection, subscription, and message handling.
/// </summary>
public class MqttClientService : IMqttClientService, INotifyPropertyChanged
{
    /// <summary>
    /// Reconnect delay runs 2000, 4000, 8000, then Math.Min(16000, 10000) = 10000 ms and stays
    /// there until a successful reconnect resets it to 2000.
    /// </summary>
    private const int ReconnectDelayMsInitial = 2000;
    private const int ReconnectDelayMsMax = 10000;
    private const double ReconnectBackoffFactor = 2.0;

    private readonly IMqttClient _client;
    private readonly IAuthenticationService _authenticationService;
    private readonly IApiBaseUrlService _apiBaseUrlService;
    private readonly ILogger<MqttClientService> _logger;
    /// <summary>
    /// Never changed in place, only replaced by a new array, so a caller holding the list keeps a
    /// fixed snapshot.
    /// </summary>
    private IReadOnlyList<string> _sensorIds = Array.Empty<string>();
    private string _clientId = null!;
    private MqttClientOptions _options = null!;
    private string _responseTopic = null!;
    private string _currentSensorId = null!;
    private MqttConnectionState _connectionState;
    /// <summary>
    /// Replaced at the start of every ConnectAndSubscribeDiscoveryAsync call; the message handler
    /// completes it with TrySetResult, so repeated completions are ignored.
    /// </summary>
    private TaskCompletionSource _connectionTcs = new();
    /// <summary>
    /// Set when any discovery message arrives; after the 30 second wait it chooses ConfigTimeout
    /// over DiscoveryTimeout.
    /// </summary>
    private bool _discoveryReceived;
    /// <summary>
    /// Cleared by logout and set again by each ConnectAndSubscribeDiscoveryAsync call; every step
    /// of the reconnect loop checks it.
    /// </summary>
    private bool _reconnectEnabled = true;
    /// <summary>
    /// Read and written only while _reconnectLock is held, and reset in that method's finally
    /// block.
    /// </summary>
    private bool _isReconnecting;
    private int _reconnectDelayMs = ReconnectDelayMsInitial;
    /// <summary>
    /// Lets only one reconnect attempt run at a time; a follow-up attempt scheduled from inside
    /// waits on it until the current attempt's finally block releases it.
    /// </summary>
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);

    /// <summary>
    /// Current MQTT connection state.
    /// </summary>
    public MqttConnectionState ConnectionState
    {
        get => _connectionState;
        // Raises PropertyChanged only on a real change; CallerMemberName fills in
        // "ConnectionState" as the property name.
        private set
        {
            if (_connectionState == value) return;
            _logger.LogDebug("MQTT State Changed: {0} => {1}", _connectionState, value);
            _connectionState = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The sensor ID currently being displayed.
    /// </summary>
    public string CurrentSensorId => _currentSensorId;
    public IReadOnlyList<string> SensorIds => _sensorIds;

    /// <summary>
    /// Event raised when connection/discovery progress changes.
    /// </summary>
    public event EventHandler<MqttConnectionProgressEventArgs>? ConnectionProgressReported;
    public event EventHandler<Broadcast>? BroadcastReceived;
    public event EventHandler<SensorSettings>? ConfigRecived;
    /// <summary>
    /// Event raised when a command operation state update is received from the server.
    /// </summary>
    public event EventHandler<ConfigChangeUpdate>? CommandOperationUpdated;
    public event EventHandler<MqttClientConnectedEventArgs>? Connected;
    public event EventHandler? SensorIdsChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets which sensor ID to use as the active/current one.
    /// </summary>
    public void SetCurrentSensorId(string sensorId)
    {
        // Both notifications run synchronously on the caller's thread, unlike the discovery path,
        // which posts them to the UI thread.
        if (_currentSensorId == sensorId) return;
        _currentSensorId = sensorId;
        OnPropertyChanged(nameof(CurrentSensorId));
        CurrentSensorIdChanged?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? CurrentSensorIdChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public MqttClientService(
        IAuthenticationService authenticationService,
        IApiBaseUrlService apiBaseUrlService,
        ILogger<MqttClientService> logger)
    {
        _authenticationService = authenticationService;
        _apiBaseUrlService = apiBaseUrlService;
        _logger = logger;
        // The client is created once and reused for every connect and reconnect, so the handlers
        // wired below stay attached for the service's lifetime.
        _client = new MqttClientFactory().CreateMqttClient();
        _client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;
        _authenticationService.LoggedOut += OnLoggedOut;
        // Runs during _client.ConnectAsync, so the state briefly becomes Connected before
        // ConnectAndSubscribeDiscoveryAsync reports Connecting again at 0.4 progress.
        _client.ConnectedAsync += (connectionStatus) =>
        {
            Connected?.Invoke(this, connectionStatus);
            ConnectionState = MqttConnectionState.Connected;
            return Task.CompletedTask;
        };
        _client.DisconnectedAsync += OnDisconnectedAsync;
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        ConnectionState = MqttConnectionState.Disconnected;
        // ClientWasConnected is false when a connect attempt failed, so only the loss of a session
        // that was up starts the retry loop; a failed login does not.
        if (_reconnectEnabled && e.ClientWasConnected)
        {
            _ = TryReconnectWithDelayAsync();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each failed attempt starts the next one fire-and-forget after raising the delay. The lock,
    /// the flag checks and IsConnected drop attempts that are no longer needed or would run twice.
    /// </summary>
    private async Task TryReconnectWithDelayAsync()
    {
        _logger.LogInformation("MQTT Client trying to reconnect with delay {0}", _reconnectDelayMs);
        await Task.Delay(_reconnectDelayMs);

        // Checked before taking the lock so that a logout during the delay ends the loop without
        // touching the connection.
        if (!_reconnectEnabled) return;

        await _reconnectLock.WaitAsync();
        try
        {
            // A second disconnect can queue a second attempt; this returns early once one attempt
            // is running or a connection is back.
            if (_isReconnecting || !_reconnectEnabled || _client.IsConnected) return;
            _isReconnecting = true;

            // Without a stored user the loop stops entirely and nothing is scheduled again.
            var user = _authenticationService.GetAppUser();
            if (user?.Username is null)
            {
                _logger.LogDebug("MQTT reconnection skipped: no user logged in");
                return;
            }

            _logger.LogInformation("MQTT reconnecting in {DelayMs} ms (attempt delay)", _reconnectDelayMs);

            // Runs the full login flow again, so discovery is resubscribed and progress events
            // fire just as at sign-in.
            var result = await ConnectAndSubscribeDiscoveryAsync(user.Username);

            if (result == MqttConnectionResult.Success)
            {
                _reconnectDelayMs = ReconnectDelayMsInitial;
                _logger.LogInformation("MQTT reconnection successful");
                return;
            }

            // Try token refresh on auth failure
            if (result == MqttConnectionResult.NotAuthorized)
            {
                // Only one refresh and one retry happen per attempt. A failed retry falls through
                // to the backoff below, whose log still shows the first result.
                _logger.LogWarning("MQTT token rejected, attempting to refresh token");
                var refreshResult = await _authenticationService.ForceRefreshTokenAsync();

                if (refreshResult == RefreshResult.Refreshed)
                {
                    _logger.LogInformation("Token refreshed, retrying MQTT connection");
                    var retryResult = await ConnectAndSubscribeDiscoveryAsync(user.Username);

                    if (retryResult == MqttConnectionResult.Success)
                    {
                        _reconnectDelayMs = ReconnectDelayMsInitial;
                        _logger.LogInformation("MQTT reconnection successful after token refresh");
                        return;
                    }
                    else
                    {
                        _logger.LogWarning("MQTT reconnection failed after token refresh: {Result}", retryResult);
                    }
                }
                else if (refreshResult == RefreshResult.SigninNeeded)
                {
                    // Returning here schedules no further attempt; the loop ends until something
                    // calls ConnectAndSubscribeDiscoveryAsync again.
                    _logger.LogWarning("Token refresh failed, session expired");
                    return;
                }
            }

            // Schedule next retry with backoff
            _reconnectDelayMs = Math.Min((int)(_reconnectDelayMs * ReconnectBackoffFactor), ReconnectDelayMsMax);
            // Example: after a failure at 4000 ms the next wait is 8000 ms; at 8000 it becomes
            // 10000, the cap.
            _logger.LogWarning("MQTT reconnection failed ({Result}), next attempt in {DelayMs} ms", result, _reconnectDelayMs);

            if (_reconnectEnabled)
            {
                // The new call starts with its delay and only then waits on the lock, which this
                // call's finally block releases first.
                _ = TryReconnectWithDelayAsync();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the token refresh or the user lookup get the same backoff and
            // rescheduling as a failed result.
            _reconnectDelayMs = Math.Min((int)(_reconnectDelayMs * ReconnectBackoffFactor), ReconnectDelayMsMax);
            _logger.LogError(ex, "MQTT reconnection error, next attempt in {DelayMs} ms", _reconnectDelayMs);

            if (_reconnectEnabled)
            {
                _ = TryReconnectWithDelayAsync();
            }
        }
        finally
        {
            // Runs on every path, including the early returns inside the lock.
            _isReconnecting = false;
            _reconnectLock.Release();
        }
    }

    /// <summary>
    /// Handles incoming MQTT messages.
    /// </summary>
    private async Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
    {
        // Topics are tested in a fixed order, and the first match wins: discovery, broadcast,
        // config for a known sensor, command response, operation state.
        _logger.LogDebug("New MQTT message received");
        var topic = arg.ApplicationMessage.Topic;
        var payload = Encoding.UTF8.GetString(arg.ApplicationMessage.Payload);

        // Check for discovery response
        if (MqttTopicHelper.IsExactDiscoveryTopic(topic))
        {
            // Clearing _sensorIds first means a later discovery fully replaces the sensor list
            // instead of adding to it.
            _discoveryReceived = true;
            _sensorIds = Array.Empty<string>();
            ReportProgress(Resources.Login_RequestingConfig, 0.7, ConnectionState);

            var discovery = JsonSerializer.Deserialize<SensorDiscovery>(payload);
            if (discovery is not null && discovery.SensorIds.Length > 0)
            {
                var ids = new List<string>();
                foreach (var sensorId in discovery.SensorIds)
                {
                    // Subscribe to this sensor's topics immediately
                    await SubscribeAsync(MqttTopicHelper.SensorBroadcastTopic(sensorId));
                    await SubscribeAsync(MqttTopicHelper.SensorConfigTopic(sensorId));

                    ids.Add(sensorId);
                    // Rebuilt after each sensor's two subscriptions, so _sensorIds lists only
                    // sensors whose topics are already subscribed, and the config branch below
                    // matches only those.
                    _sensorIds = ids.ToArray();
                }
                // Auto-select first sensor if none is currently selected
                var currentSensorChanged = false;
                // Writes the field directly instead of calling SetCurrentSensorId, so its events
                // are raised from the UI-thread post below; a sensor already chosen is kept even
                // if it is no longer listed.
                if (string.IsNullOrEmpty(_currentSensorId))
                {
                    _currentSensorId = _sensorIds[0];
                    currentSensorChanged = true;
                }

                // Posted to the Avalonia UI thread so that bound views see these changes there;
                // CurrentSensorId and SensorIds notifications are raised even when unchanged.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (currentSensorChanged)
                    {
                        CurrentSensorIdChanged?.Invoke(this, EventArgs.Empty);
                    }
                    OnPropertyChanged(nameof(CurrentSensorId));
                    OnPropertyChanged(nameof(SensorIds));
                    SensorIdsChanged?.Invoke(this, EventArgs.Empty);
                });

                // Start a timer to handle case where no other sensor sends config
                if (ConnectionState == MqttConnectionState.Connecting)
                {
                    // Only during login: any earlier timer is disposed, and a one-shot fires after
                    // 10 seconds. A config that arrives first disposes it in the config branch.
                    _configRequestTimer?.Dispose();
                    _configRequestTimer = new Timer(_ => _ = RequestSensorConfigAsync(), null,
                        TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
                }
            }
            else if (ConnectionState == MqttConnectionState.Connecting)
            {
                // No sensors found — discovery complete but no one to connect to
                ReportProgress("Connected!", 1.0, MqttConnectionState.Connected);
                // With an empty or null discovery there is no config to wait for, so the login
                // wait completes here with Success.
                _connectionTcs.TrySetResult();
            }
        }
        // Check for sensor broadcast — use wildcard match, any sensor
        else if (MqttTopicHelper.MatchesSensorBroadcastFormat(topic))
        {
            // Matches by topic format for any sensor, not only those in _sensorIds.
            var broadcast = JsonSerializer.Deserialize<Broadcast>(payload);
            if (broadcast is not null)
            {
                BroadcastReceived?.Invoke(this, broadcast);
            }
        }
        // Check for sensor config — use exact topic match
        else if (_sensorIds.Any(id => MqttTopicHelper.IsExactSensorConfigTopic(topic, id)))
        {
            // Any config that arrives is forwarded, but only during Connecting does it also finish
            // the login wait.
            var sensorConfig = JsonSerializer.Deserialize<SensorSettings>(payload);
            if (sensorConfig is not null)
            {
                ConfigRecived?.Invoke(this, sensorConfig);

                // Config received, connection complete
                if (ConnectionState == MqttConnectionState.Connecting)
                {
                    // Stopping the timer here keeps RequestSensorConfigAsync from publishing once
                    // config has arrived; that method also checks the state itself.
                    _configRequestTimer?.Dispose();
                    _configRequestTimer = null;
                    ReportProgress("Connected", 1.0, MqttConnectionState.Connected);
                    _connectionTcs.TrySetResult();
                }
            }
        }
        // Check for command response — deserialize into a ConfigChangeUpdate so we can
        // reuse its OperationId for subscribing to the operation state topic.
        else if (MqttTopicHelper.MatchesAnyResponseTopic(topic))
        {
            // The catch covers the whole block, so exceptions from CommandOperationUpdated
            // handlers or the subscriptions below are swallowed as well as bad JSON.
            try
            {
                var configChange = JsonSerializer.Deserialize<ConfigChangeUpdate>(payload);
                if (configChange is not null)
                {
                    CommandOperationUpdated?.Invoke(this, configChange);

                    // Subscribe to the per-operation state update topic so we receive
                    // all subsequent updates for this operation.
                    foreach (var sensorId in _sensorIds)
                    {
                        // Subscribes the operation's state topic under every known sensor, because
                        // the response payload is not tied to a sensor here.
                        await SubscribeAsync(
                            MqttTopicHelper.ServerSensorConfigOperationStateTopic(sensorId, configChange.OperationId));
                    }
                    return;
                }
            }
            catch
            {
                // Ignore payloads that are not a ConfigChangeUpdate.
            }
        }
        // Check for per-operation state update — update the UI with server processing status.
        else if (MqttTopicHelper.MatchesServerSensorConfigOperationStateFormat(topic))
        {
            // Unlike the response branch, a payload that is not valid JSON here is not caught and
            // leaves the handler as an exception.
            var stateUpdate = JsonSerializer.Deserialize<ConfigChangeUpdate>(payload);
            if (stateUpdate is not null)
            {
                CommandOperationUpdated?.Invoke(this, stateUpdate);
            }
        }
    }

    /// <summary>
    /// Connects to the MQTT broker with the provided username.
    /// </summary>
    public async Task<MqttConnectionResult> ConnectAsync(string username)
    {
        // Only connects and subscribes the response topic. It does not reset _connectionTcs or
        // subscribe discovery, so PublishAsync can use it for a quick reconnect.
        _logger.LogDebug("Connect Async with user {0}", username);
        try
        {
            var token = _authenticationService.GetCurrentToken();
            // Missing token or URL returns early without touching the client, so no connect
            // attempt is made.
            if (token is null || string.IsNullOrEmpty(token.AccessToken))
            {
                return MqttConnectionResult.NoToken;
            }

            var mqttUrl = _apiBaseUrlService.BaseMqttUrl;
            if (string.IsNullOrEmpty(mqttUrl))
            {
                return MqttConnectionResult.NoUrl;
            }

            // The connection uses WebSockets with TLS 1.2 or 1.3 only; the access token is sent as
            // the MQTT password below.
            var optionsBuilder = new MqttClientOptionsBuilder()
                .WithWebSocketServer(o => o.WithUri(mqttUrl))
                .WithTlsOptions(tls =>
                {
                    tls.UseTls(true);
                    tls.WithSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13);

                    // For a remote base URL, the platform's default certificate validation
                    // applies; otherwise a custom check is used instead.
                    if (!_apiBaseUrlService.IsRemote)
                    {
                        tls.WithCertificateValidationHandler(ctx =>
                        {
                            if (ctx.Certificate is not null)
                            {
                                // The server certificate is checked by CertificateHelper against
                                // the named internal CA and the host of the MQTT URL; with no
                                // certificate presented, validation fails.
                                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(ctx.Certificate);
                                var host = new Uri(mqttUrl).Host;
                                return CertificateHelper.CheckCertificate(
                                    cert, "CN=LightningEye Internal CA", host);
                            }
                            return false;
                        });
                    }
                });

            // The built options are kept in _options, and the broker may replace their client ID
            // with the one it assigns.
            _options = optionsBuilder
                .WithCredentials(username, token.AccessToken)
                .Build();

            var result = await _client.ConnectAsync(_options);

            if (result == null)
            {
                return MqttConnectionResult.ConnectionFailed;
            }

            if (result.ResultCode == MqttClientConnectResultCode.Success)
            {
                // Example: if the broker assigns no identifier, the ID from the built options is
                // kept and reused as the response-topic key.
                _clientId = result.AssignedClientIdentifier ?? _options.ClientId;
                // Update client options so future connections use the same client ID
                _client.Options.ClientId = _clientId;
                // The subscription result is not checked, so Success is returned even if the
                // broker refuses this topic.
                await SubscribeAsync(MqttTopicHelper.ResponseTopic(_clientId));
                return MqttConnectionResult.Success;
            }

            // Both credential rejection codes map to NotAuthorized, which makes callers try one
            // token refresh.
            if (result.ResultCode == MqttClientConnectResultCode.BadUserNameOrPassword ||
                result.ResultCode == MqttClientConnectResultCode.NotAuthorized)
            {
                _logger.LogWarning("MQTT connection rejected: {ResultCode} - {ReasonString}",
                    result.ResultCode, result.ReasonString);
                return MqttConnectionResult.NotAuthorized;
            }

            _logger.LogWarning("MQTT connection failed: {ResultCode}", result.ResultCode);
            return MqttConnectionResult.ConnectionFailed;
        }
        catch (AuthenticationException ex)
        {
            // A TLS handshake or certificate validation failure surfaces as
            // AuthenticationException, reported as CertificateError.
            _logger.LogError(ex, "MQTT certificate error");
            return MqttConnectionResult.CertificateError;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MQTT connection error");
            return MqttConnectionResult.UnknownError;
        }
    }

    /// <summary>
    /// Connects and subscribes to discovery topic (full login flow).
    /// </summary>
    public async Task<MqttConnectionResult> ConnectAndSubscribeDiscoveryAsync(string username)
    {
        // Re-enable reconnect in case this is a manual sign-in
        _reconnectEnabled = true;
        // Reset connection state
        _connectionTcs = new TaskCompletionSource();
        // Only messages handled after this reset count toward the timeout result of this attempt.
        _discoveryReceived = false;

        // Login progress runs 0.1 connecting, 0.4 and 0.6 waiting, 0.7 discovery, 1.0 done; each
        // step also sets ConnectionState.
        ReportProgress(Resources.Login_Mqtt_Connecting, 0.1, MqttConnectionState.Connecting);

        try
        {
            // 1. Connect to MQTT broker
            var connectResult = await ConnectAsync(username);
            // Every failure reported here or below first sets the state to Disconnected with
            // progress 0, then returns its code.
            if (connectResult != MqttConnectionResult.Success)
            {
                ReportProgress(string.Empty, 0, MqttConnectionState.Disconnected);
                return connectResult;
            }

            ReportProgress(Resources.Login_WaitingForSensor, 0.4, MqttConnectionState.Connecting);

            // Reported before subscribing: the retained discovery and config can complete the
            // connection before the subscription returns, and must not be set back to Connecting.
            ReportProgress(Resources.Login_WaitingForSensor, 0.6, MqttConnectionState.Connecting);

            // 2. Subscribe to discovery topic
            var subscribed = await SubscribeAsync(MqttTopicHelper.DiscoveryTopic());

            if (!subscribed)
            {
                ReportProgress(string.Empty, 0, MqttConnectionState.Disconnected);
                return MqttConnectionResult.ConnectionFailed;
            }

            // 3. Wait for discovery response or timeout (30 seconds to receive config)
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The 30 second limit covers both discovery and config: a discovery at second 25
            // leaves 5 seconds for config before ConfigTimeout.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);

            try
            {
                // Completed by the message handler when config arrives or discovery lists no
                // sensors; the state was already set to Connected there.
                await _connectionTcs.Task.WaitAsync(linkedCts.Token);
                return MqttConnectionResult.Success;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The when filter sends only this 30 second timeout here; other cancellations
                // reach the outer catch as ConnectionTimeout.
                ReportProgress(string.Empty, 0, MqttConnectionState.Disconnected);
                return _discoveryReceived ? MqttConnectionResult.ConfigTimeout : MqttConnectionResult.DiscoveryTimeout;
            }
        }
        catch (OperationCanceledException)
        {
            // Exceptions thrown by SubscribeAsync are not caught inside it, so they end up in
            // these catches.
            ReportProgress(string.Empty, 0, MqttConnectionState.Disconnected);
            return MqttConnectionResult.ConnectionTimeout;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MQTT connection error");
            ReportProgress(string.Empty, 0, MqttConnectionState.Disconnected);
            // Check if it's an authentication error
            if (ex is AuthenticationException)
            {
                return MqttConnectionResult.CertificateError;
            }
            return MqttConnectionResult.UnknownError;
        }
    }


    /// <summary>
    /// Subscribes to an MQTT topic.
    /// </summary>
    public async Task<bool> SubscribeAsync(string topic)
    {
        // Exceptions from the client, such as when it is not connected, reach the caller.
        var result = await _client.SubscribeAsync(topic, MqttQualityOfServiceLevel.AtMostOnce);

        // A null result or any item without a granted QoS gives false; an empty item list gives
        // true because All holds on no items.
        return result != null && result.Items.All(i =>
            i.ResultCode == MqttClientSubscribeResultCode.GrantedQoS0 ||
            i.ResultCode == MqttClientSubscribeResultCode.GrantedQoS1 ||
            i.ResultCode == MqttClientSubscribeResultCode.GrantedQoS2);
    }

    /// <summary>
    /// Publishes a JSON payload to an MQTT topic.
    /// Automatically reconnects if disconnected, and handles response topic subscription.
    /// </summary>
    public async Task<MqttClientPublishResult> PublishAsync(string topic, string payload)
    {
        _logger.LogDebug("MQTT publish on topic: {topic}", topic);
        // If disconnected, try to reconnect with stored user
        if (!_client.IsConnected)
        {
            // Failures in this path come back as an UnspecifiedError publish result, not as an
            // exception.
            var user = _authenticationService.GetAppUser();
            if (user?.Username is null)
            {
                return new MqttClientPublishResult(null, MqttClientPublishReasonCode.UnspecifiedError, "No user logged in", []);
            }

            // Reconnect and subscribe to response topic
            var connectResult = await ConnectAsync(user.Username);
            // If unauthorized, try refreshing the token first
            if (connectResult == MqttConnectionResult.NotAuthorized)
            {
                // One refresh and one retry at most; any refresh result other than Refreshed keeps
                // the NotAuthorized result.
                var refreshResult = await _authenticationService.ForceRefreshTokenAsync();
                if (refreshResult == RefreshResult.Refreshed)
                {
                    connectResult = await ConnectAsync(user.Username);
                }
            }
            if (connectResult != MqttConnectionResult.Success)
            {
                return new MqttClientPublishResult(null, MqttClientPublishReasonCode.UnspecifiedError, $"Connection failed: {connectResult}", []);
            }
            // Restore the discovery subscription lost with the previous session; the retained
            // discovery it brings subscribes each sensor's topics again in its handler.
            await SubscribeAsync(MqttTopicHelper.DiscoveryTopic());
        }

        // Also covers a connection that drops between the reconnect above and the publish.
        if (!_client.IsConnected) 
            return new MqttClientPublishResult(null, MqttClientPublishReasonCode.UnspecifiedError, "Client not connected", []);
        // Each publish carries this client's response topic, which ConnectAsync subscribed, so
        // replies reach the command response branch.
        var mqttMessage = MqttTopicHelper.BuildMqttPublishMessage(topic, payload,
            MqttTopicHelper.ResponseTopic(_clientId));

        return await _client.PublishAsync(mqttMessage);
    }

    /// <summary>
    /// Created while discovery is handled during login, disposed when config arrives or on logout;
    /// its callback discards the returned task.
    /// </summary>
    private Timer? _configRequestTimer;

    private async Task RequestSensorConfigAsync()
    {
        // By the time the timer fires, config may have arrived or the login may have failed, so
        // this returns without publishing.
        if (ConnectionState != MqttConnectionState.Connecting || _sensorIds.Count == 0) return;

        _logger.LogInformation("No sensor config received in 10s, requesting from server");
        ReportProgress(Resources.Login_RequestingConfig, 0.7, MqttConnectionState.Connecting);

        // One RequestConfig command is serialized as a one-element JSON array and sent to each
        // known sensor's server config topic.
        var commands = new[] { SensorCommand.From(CommandType.RequestConfig) };
        var payload = JsonSerializer.Serialize(commands);

        foreach (var sensorId in _sensorIds)
        {
            // Sent one after another; PublishAsync reconnects first if the client has dropped.
            await PublishAsync(MqttTopicHelper.ServerSensorConfigTopic(sensorId), payload);
        }
    }

    private void ReportProgress(string message, double progress, MqttConnectionState state)
    {
        // The state is set first, so handlers of ConnectionProgressReported already read the new
        // ConnectionState.
        ConnectionState = state;
        var args = new MqttConnectionProgressEventArgs(message, progress, state);
        ConnectionProgressReported?.Invoke(this, args);
    }

    /// <summary>
    /// As an async void event handler, it lets any exception past its catch escape to the caller's
    /// context; it is wired to the authentication service's LoggedOut event.
    /// </summary>
    private async void OnLoggedOut(object? sender, EventArgs e)
    {
        _logger.LogInformation("Trigger logout");
        // Cleared before disconnecting so that OnDisconnectedAsync does not start a reconnect, and
        // so that a retry already waiting stops after its delay.
        _reconnectEnabled = false;
        _configRequestTimer?.Dispose();
        _configRequestTimer = null;
        if (_client.IsConnected)
        {
            try
            {
                // Subscriptions and _sensorIds are left as they are; the next login's discovery
                // replaces the sensor list.
                await _client.DisconnectAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Logout error");
            }
        }
    }
}

/// <summary>
/// Event arguments for MQTT connection progress.
/// </summary>
public class MqttConnectionProgressEventArgs : EventArgs
{
    public string Message { get; }
    public double Progress { get; }
    public MqttConnectionState State { get; }

    public MqttConnectionProgressEventArgs(string message, double progress, MqttConnectionState state)
    {
        // A null message becomes empty, so handlers never receive null text.
        Message = message ?? string.Empty;
        // Progress is clamped to 0..1, for example 1.5 becomes 1 and -0.2 becomes 0.
        Progress = Math.Clamp(progress, 0, 1);
        State = state;
    }
}
