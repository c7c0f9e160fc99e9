using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using MQTTnet;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Config;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.SerialBridge;

public class SerialBridgeService : IHostedService
{
    private readonly ILogger<SerialBridgeService> _logger;
    private readonly SerialBridgeConfig           _serialConfig;
    private readonly IMqttClientService?          _mqttClientService;
    private readonly MqttAuthConfig               _mqttAuthConfig;
    private readonly IAvailableSensorService      _availableSensorService;
    private readonly IHealthService               _healthService;
    private readonly int                          _slotDurationMs;
    private readonly int                          _slotBuffer;
    private readonly int                          _delayBufferMs;
    private readonly int[]                        _slots;
    private TaskCompletionSource<bool>?           _commandResponseCompletionSource;

    private readonly TaskCompletionSource<bool> _stopwatchNotStartedCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Lock                       _commandResponseLock                 = new();
    private readonly Lock                       _lock                                = new();
    private          string                     _pendingCommandResponse              = string.Empty;
    private          string                     _pendingResponseTopic                = string.Empty;
    private readonly Lock                       _rxLock                              = new();
    private readonly StringBuilder              _rxBuffer                            = new();
    
    private TaskCompletionSource                    _broadcastSignal             = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Lock                           _serialErrorLock             = new();
    private readonly Dictionary<SerialError, long>  _serialErrorCounts           = [];
    private          DateTimeOffset                 _lastSerialErrorReport       = DateTimeOffset.MinValue;
    private readonly object                         _explorationLock             = new();
    
    private readonly Lock _portLock = new();
    private readonly List<SerialPort> _portsPendingDispose = [];

    private object  _healthLock                   = new();

    public SerialBridgeService(ILogger<SerialBridgeService> logger,
                               IOptions<SerialBridgeConfig> serialConfig,
                               ICertificateProvider certificateProvider,
                               ISecretService secretService,
                               IAvailableSensorService availableSensorService,
                               IHealthService healthService,
                               IConfiguration configuration)
    {
        _logger = logger;
        _logger.LogInformation("Instance of SerialBridgeService has been created");

        _serialConfig           = serialConfig.Value;
        _availableSensorService = availableSensorService;
        _healthService          = healthService;

        var dataPath = configuration[Constants.DataPathKey];
        _stateFilePath = Path.Combine(string.IsNullOrWhiteSpace(dataPath) ? AppContext.BaseDirectory : dataPath,
                                      "state",
                                      "serial-bridge.json");

        _mqttAuthConfig = Constants.SerialBridgesMqttAuthConfig.First();

        _slotDurationMs    = _serialConfig.SlotDurationMs ?? 200;
        _slotBuffer        = Math.Max(0, _serialConfig.SlotBuffer ?? 5);
        _delayBufferMs     = Math.Max(0, _serialConfig.DelayBufferMs ?? 10);
        _slots             = ValidateSlots(_serialConfig.Slots);
        // Both timeouts are at least 1000ms, the broadcast wait, so a single broadcast wait can
        // fit within them.
        _sendTimeoutMs     = Math.Max(BroadcastWaitTimeoutMs, _serialConfig.SendTimeoutMs ?? 10000);
        _responseTimeoutMs = Math.Max(BroadcastWaitTimeoutMs, _serialConfig.ResponseTimeoutMs ?? 5000);

        _lineSettings = SerialLineSettings.FromConfig(_serialConfig, _logger);
        _logger.LogInformation("Serial line settings: {LineSettings}.", _lineSettings);

        // Without credentials no MQTT client exists. Readings are still parsed, and each publish
        // logs a failure.
        var credentialsOk = secretService.Ensure(_mqttAuthConfig.Target, _mqttAuthConfig.Username, out var credentials);
        _logger.LogInformation("MQTT creds Ensure={Ok} user={User}", credentialsOk, credentials.Item1);

        if (credentialsOk)
        {
            _mqttClientService = new MqttClientService(certificateProvider,
                                                       _logger,
                                                       _mqttAuthConfig.BrokerAddress,
                                                       _mqttAuthConfig.BrokerPort,
                                                       credentials.Item1,
                                                       credentials.Item2);

            _mqttClientService.ClientConnected    += BrokerMqttConnected;
            _mqttClientService.ClientDisconnected += BrokerMqttDisconnected;
            return;
        }

        _logger.LogError("MQTT credentials could not be created or loaded. MQTT client will not start.");
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _isStopping = false;
        _logger.LogInformation("Instance of SerialBridgeService is being started.");

        _serviceCts?.Dispose();
        _serviceCts = new CancellationTokenSource();
        
        LoadPersistedState();
        StartPortExploration(cancellationToken);
        StartSerialMonitor(cancellationToken);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _isStopping = true;
        _logger.LogInformation("SerialBridgeService stopping...");

        // Release any command blocked in TrySendMessageAsync waiting for a transmit slot.
        try
        {
            // Cancelling the service token first releases command senders waiting on a slot or a
            // response, before the port goes away under them.
            _serviceCts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling the service token during Stop.");
        }

        // Stop the serial monitor first (it may restart port exploration).
        try
        {
            _serialMonitorCts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling SerialMonitorCancellationToken during Stop.");
        }

        if (_serialMonitorWorker is not null)
        {
            try
            {
                // WhenAny never throws. The wait ends when the worker ends or when the host's stop
                // token is cancelled.
                await Task.WhenAny(_serialMonitorWorker, Task.Delay(Timeout.Infinite, cancellationToken));
            }
            catch (TimeoutException ex)
            {
                _logger.LogWarning(ex, "SerialMonitorWorker did not stop within timeout.");
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "SerialMonitorWorker has been cancelled during Stop.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for the SerialMonitorWorker to end during Stop.");
            }
        }

        // Stop Port Exlporation
        try
        {
            _portExplorationCts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling PortExplorationCancellationToken during Stop.");
        }

        if (_portExplorationWorker is not null)
        {
            try
            {
                await Task.WhenAny(_portExplorationWorker, Task.Delay(Timeout.Infinite, cancellationToken));
            }
            catch (TimeoutException ex)
            {
                _logger.LogWarning(ex, "PortExplorationWorker did not stop within timeout.");
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "PortExplorationWorker has been cancelled during Stop.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for the PortExplorationWorker to end during Stop.");
            }
        }

        // Disconnect from serial port
        try
        {
            ResetSerialPort();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error while cleaning SerialPort during Stop.");
        }

        // Stop MQTT
        try
        {
            if (_mqttClientService != null)
            {
                _mqttClientService.ClientConnected    -= BrokerMqttConnected;
                _mqttClientService.ClientDisconnected -= BrokerMqttDisconnected;

                await _mqttClientService.StopAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping MQTT service during Stop.");
        }

        // Stop broadcast cycle
        try
        {
            _stopwatch?.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping stopwatch during Stop.");
        }

        _stopwatch = null;

        // Setting false makes any sender still waiting for the first broadcast give up instead of
        // sending.
        _stopwatchNotStartedCompletionSource.TrySetResult(false);

        _commandResponseCompletionSource?.TrySetResult(false);
        using (_lock.EnterScope())
        {
            // Waiters on the current broadcast signal are released so that they see the stop flag.
            _broadcastSignal.TrySetResult();
        }

        // Release resources
        try
        {
            _serialMonitorCts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing SerialMonitorCts during Stop.");
        }

        _serialMonitorCts    = null;
        _serialMonitorWorker = null;
        try
        {
            _portExplorationCts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing PortExplorationCts during Stop.");
        }
        _portExplorationCts = null;
        _portExplorationWorker = null;

        try
        {
            _serviceCts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing the service token during Stop.");
        }

        _serviceCts = null;

        _logger.LogInformation("SerialBridgeService stopped.");
    }

    #region Private Methods

    #region Background publish, serial error reporting

    // Publishes a serial message without blocking the caller: the serial bridge holds _rxLock
    // while processing a received line, and must not wait on a remote MQTT broker for that.
    // The task is observed rather than fire-and-forget, so a failure or rejected publish is
    // logged once per failure run instead of surfacing as an unobserved task exception or
    // vanishing without trace.
    private void PublishInBackground(string topic, string payload)
    {
        var client = _mqttClientService;
        if (client is null)
        {
            ReportPublishFailure(topic, "the MQTT client was not created", null);
            return;
        }

        // The task is discarded on purpose. PublishAndObserveAsync catches everything, so its
        // failure cannot go unobserved.
        _ = PublishAndObserveAsync(client, topic, payload);
    }

    private async Task PublishAndObserveAsync(IMqttClientService client, string topic, string payload)
    {
        try
        {
            var result = await client.PublishAsync(topic, payload).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                // Reset so the next failure is reported again.
                Interlocked.Exchange(ref _publishFailing, 0);
            }
            else
            {
                // The broker rejected the publish without throwing.
                ReportPublishFailure(topic, $"{result.ReasonCode} {result.ReasonString}", null);
            }
        }
        catch (Exception ex)
        {
            ReportPublishFailure(topic, ex.Message, ex);
        }
    }

    private void ReportPublishFailure(string topic, string reason, Exception? ex)
    {
        // Log the opening of a failure run once as a warning; repeats while the broker
        // stays unreachable go to the debug log.
        var level = Interlocked.Exchange(ref _publishFailing, 1) == 0
                        ? LogLevel.Warning
                        : LogLevel.Debug;

        _logger.Log(level, ex, "Could not publish sensor message to {Topic}: {Reason}", topic, reason);
    }

    // Invoked by the serial port on a receive thread. It must never throw, and it must be
    // cheap: the handler is removed and re-added when the stream is reset.
    private void SerialErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        try
        {
            bool firstOfItsType;

            using (_serialErrorLock.EnterScope())
            {
                // Only the first error of each type since the counts were last reset is logged
                // right away. Later ones of that type go into the periodic summary.
                firstOfItsType = !_serialErrorCounts.ContainsKey(e.EventType);
                _serialErrorCounts[e.EventType] = _serialErrorCounts.GetValueOrDefault(e.EventType) + 1;
                _serialErrorsSinceLastReport++;
            }

            // Every error type is logged as a warning the first time it is seen. After
            // that, errors are only counted and surface in the periodic summary.
            if (firstOfItsType)
            {
                _logger.LogWarning(
                    "Serial port reported a {ErrorType} error.", e.EventType);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error handling a serial port error notification.");
        }
    }

    // Called from the serial monitor, once per tick. Logs a summary at most every 30 seconds
    // and goes quiet while the counters stay at zero, so a healthy connection stays silent.
    private void ReportSerialErrors()
    {
        string? summary      = null;
        long    sinceLastLog = 0;

        using (_serialErrorLock.EnterScope())
        {
            if (_serialErrorsSinceLastReport == 0)
                return;

            // MinValue as the last report time means the first summary after a reset is not
            // delayed.
            if (DateTimeOffset.UtcNow - _lastSerialErrorReport < TimeSpan.FromSeconds(SerialErrorReportIntervalSeconds))
                return;

            sinceLastLog = _serialErrorsSinceLastReport;
            summary      = string.Join(", ", _serialErrorCounts.Select(kvp => $"{kvp.Key}={kvp.Value}"));

            // The per-type totals stay for the whole connection. Only the count since the last
            // report goes back to zero.
            _serialErrorsSinceLastReport = 0;
            _lastSerialErrorReport       = DateTimeOffset.UtcNow;
        }

        _logger.LogWarning(
            "{Count} serial port errors since the last report. Totals on this connection: {Summary}.",
            sinceLastLog,
            summary);
    }

    // Error counts are per connection, so they restart every time the port is (re)opened.
    private void ResetSerialErrorCounts()
    {
        using (_serialErrorLock.EnterScope())
        {
            _serialErrorCounts.Clear();
            _serialErrorsSinceLastReport = 0;
            _lastSerialErrorReport       = DateTimeOffset.MinValue;
        }
    }

    #endregion

    private int[] ValidateSlots(int[]? configured)
    {
        // A duration of zero or less would collapse every slot start to 0, so all slots are
        // dropped instead.
        if (_slotDurationMs <= 0)
        {
            _logger.LogError(
                "SerialBridge.SlotDurationMs is {SlotDuration}; it must be greater than zero. No commands will be sent.",
                _slotDurationMs);

            return [];
        }

        if (configured is null || configured.Length == 0)
        {
            _logger.LogError("SerialBridge.Slots is not configured. The bridge will receive broadcasts but will not send any commands.");

            return [];
        }

        var invalid = configured.Where(s => s <= 0).ToArray();
        if (invalid.Length > 0)
        {
            _logger.LogError(
                "SerialBridge.Slots contains the non-positive entries [{Invalid}]; slot numbers start at 1. No commands will be sent.",
                string.Join(", ", invalid));

            return [];
        }

        // Slots are deduplicated and sorted so the selection loop can take the first slot still
        // open. [4, 2, 2] becomes [2, 4].
        var validated = configured.Distinct().OrderBy(s => s).ToArray();
        if (validated.Length != configured.Length || !validated.SequenceEqual(configured))
        {
            _logger.LogWarning(
                "SerialBridge.Slots [{Configured}] contained duplicate or out-of-order entries. Using [{Validated}].",
                string.Join(", ", configured),
                string.Join(", ", validated));
        }

        _logger.LogInformation(
            "SerialBridge transmit slots: [{Slots}] of {SlotDuration}ms.",
            string.Join(", ", validated),
            _slotDurationMs);

        return validated;
    }

    private async Task SetSensorIdAsync(string sensorId, CancellationToken cancellationToken)
    {
        // The sensor is registered before the MQTT connect, so a discovery published on connect
        // already lists it.
        _availableSensorService.AddSensor(sensorId);

        _sensorId = sensorId;

        if (_mqttClientService != null && !_mqttClientService.IsConnected)
        {
            try
            {
                // Connección MQTT sin bloquear el flujo principal del servicio
                await _mqttClientService.ConnectAsync(_sensorId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MQTT connect failed during Start.");
            }
        }
    }

    private async Task BrokerMqttConnected()
    {
        _healthService.UpdateSerialReceiverMqttHealth(HealthStatus.Connected);

        var topic = MqttTopicHelper.SensorAllCommandSubscriptionTopic(_sensorId);
        // The subscription is made on every connect, because a reconnect may not keep earlier
        // subscriptions.
        await _mqttClientService!.SubscribeAsync(topic ?? "", MqttMessageReceived, CancellationToken.None);

        // Publicar Discovery
        var discovery = new SensorDiscovery
                        {
                            SensorIds = _availableSensorService.Sensors.ToArray()
                        };

        await _mqttClientService.PublishAsync(
                                              MqttTopicHelper.DiscoveryTopic(),
                                              JsonSerializer.Serialize(discovery));
    }

    private void BrokerMqttDisconnected()
    {
        _healthService.UpdateSerialReceiverMqttHealth(HealthStatus.Disconnected);
    }

    private async Task MqttMessageReceived(string topic, string message, string responseTopic, string clientId, string username)
    {
        // Commands are ignored once stopping starts, because their writes would fail anyway.
        if (_isStopping)
            return;

        try
        {
            await HandleSensorCommandAsync(topic, message, responseTopic);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error handling command from {Topic}: {Message}", topic, message);

            using (_commandResponseLock.EnterScope())
            {
                // A command that fails outside its own handling still releases its waiter at once,
                // rather than after the response timeout.
                _commandResponseCompletionSource?.TrySetResult(false);
            }
        }
    }

    private async Task HandleSensorCommandAsync(string topic, string message, string responseTopic)
    {
        _logger.LogInformation("MQTT message received: {Topic} - {Payload}", topic, message);

        SensorCommand? command;
        try
        {
            command = JsonSerializer.Deserialize<SensorCommand>(message);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Unable to parse command: {Message}", message);
            return;
        }

        if (command is null)
        {
            _logger.LogError("Unable to parse command: {Message}", message);
            return;
        }
        
        var commandText = command.ToCommandString();

        // Registrar que se está procesando un comando
        TaskCompletionSource<bool>? previousResponse;
        TaskCompletionSource<bool> commandResponse;
        using (_commandResponseLock.EnterScope())
        {
            previousResponse = _commandResponseCompletionSource;

            commandResponse = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _commandResponseCompletionSource = commandResponse;
            _pendingResponseTopic            = responseTopic;
        }

        // Si había una espera previa, la cancelamos/descartamos
        previousResponse?.TrySetResult(false);

        // Bypass: never gated on the broadcast. Otherwise, when no broadcast is running
        // (sensor just connected, or between slots) the command waits inside
        // TrySendMessageAsync for a slot that never comes and the sensor reports back
        // "command not received".
        var direct = command.BypassTimingProtocol || !IsBroadcastActive();
        if (direct && !command.BypassTimingProtocol)
            _logger.LogInformation("No broadcast is running; sending {Command} directly instead of waiting for a slot.", commandText);

        // Link the caller's lifetime (the service stopping) with an overall send timeout, so
        // a command whose slot never comes cannot hold up its batch indefinitely.
        using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(_serviceCts?.Token ?? CancellationToken.None);
        sendCts.CancelAfter(_sendTimeoutMs);

        bool sent = direct
                        ? await TrySendMessageDirectAsync(commandText, sendCts.Token)
                        : await TrySendMessageAsync(commandText, sendCts.Token);

        if (!sent)
        {
            _logger.LogError("Unable to send message: {Message}", message);
            commandResponse.TrySetResult(false);
            return;
        }

        // Esperar respuesta del sensor (con timeout)
        try
        {
            // The response wait starts only after the write succeeded, so the response timeout
            // does not include the time spent waiting for a slot.
            var ok = await commandResponse
                        .Task
                        .WaitAsync(TimeSpan.FromMilliseconds(_responseTimeoutMs), _serviceCts?.Token ?? CancellationToken.None);

            if (!ok)
            {
                _logger.LogError("Command failed for message: {Message}", message);
            }
        }
        catch (TimeoutException)
        {
            _logger.LogError("Timed out waiting for response to message: {Message}", message);
            // The source is completed so that a reply arriving late cannot complete a command that
            // has already been given up.
            commandResponse.TrySetResult(false);
        }
        catch (OperationCanceledException)
        {
            // The bridge is stopping; nothing further should block on this response.
            _logger.LogWarning("Abandoned waiting for a response to {Message}; the bridge is stopping.", message);
            commandResponse.TrySetResult(false);
        }
    }

    private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (_isStopping)
            return;

        // Pin the port for the whole read so a reset cannot close or dispose it underneath us.
        var sp = AcquirePort();

        if (sp is null)
        {
            _logger.LogError("Serial port is not open or has been disposed.");
            return;
        }

        try
        {
            // A reset can close the port between the event being raised and this handler running.
            if (!sp.IsOpen)
            {
                _logger.LogError("Serial port is not open or has been disposed.");
                return;
            }

            var chunk = sp.ReadExisting();
            if (string.IsNullOrEmpty(chunk))
            {
                // Nothing to process.
                return;
            }

            // Accumulate and extract only the complete lines: responses can be fragmented
            // across callbacks. Serialized so two callbacks (or a callback and a teardown)
            // cannot interleave the shared buffer.
            var lines = ExtractLines(chunk);

            foreach (var line in lines)
                ProcessSerialLine(line);
        }
        catch (TimeoutException te)
        {
            _logger.LogError(te, "Error reading from the serial port: {Message}", te.Message);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Serial port not open or has been closed: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error handling data received from the serial port.");
        }
        finally
        {
            ReleasePort(sp);
        }
    }
    
    // Serialized (_rxLock): the receive callback runs on an IO thread and this also runs
    // after ResetSerialPort, so the shared buffer must never be touched unlocked.
    private List<string> ExtractLines(string chunk)
    {
        var lines = new List<string>();

        using (_rxLock.EnterScope())
        {
            _rxBuffer.Append(chunk);

            var buffer = _rxBuffer.ToString();
            int start  = 0;
            int nl;

            // Lines are split on '\n' with a trailing '\r' removed, and empty lines are dropped.
            // For "A\r\n\r\nB" this yields ["A"] and keeps "B" for the next chunk.
            while ((nl = buffer.IndexOf('\n', start)) >= 0)
            {
                var line = buffer.Substring(start, nl - start).TrimEnd('\r');
                start = nl + 1;
                if (line.Length > 0)
                    lines.Add(line);                
            }
            
            var remainder = buffer.Substring(start);
            // Only the unfinished tail is capped. When it grows past 65536 characters with no
            // newline, it is discarded.
            if (remainder.Length > MaxReceiveBufferLength)
            {
                _logger.LogWarning(
                                  "Serial receive buffer grew past {Max} characters without a complete message. Discarding it.",
                                  MaxReceiveBufferLength);

                remainder = string.Empty;
            }

            _rxBuffer.Clear();
            _rxBuffer.Append(remainder);
        }

        return lines;
    }

    private void ProcessSerialLine(string line)
    {
        if (!Utils.HasMessageStartFlag(line))
        {
            _logger.LogError("Serial message is empty or corrupted.");
            return;
        }

        // Started before parsing so that, for a broadcast, the cycle clock includes the parse time
        // as well.
        var stopwatch = Stopwatch.StartNew();
        
        try
        {
            var raw = Utils.FromSerial(line);

            SensorData parsed;
            try
            {
                parsed = SensorData.Parse(_sensorId, raw);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing message received from the serial port: {Message}", raw);
              
                // A reply that cannot be parsed fails the pending command at once, instead of
                // letting it run to the response timeout.
                using (_commandResponseLock.EnterScope())
                {
                    _commandResponseCompletionSource?.TrySetResult(false);
                }
                return;
            }
            
            // Update Health Status
            lock (_healthLock)
            {
                _healthService.UpdateSerialReceiverPortStatus(SerialHealthStatus.Open);
                _healthService.UpdateSerialReceiverLastDataReceived(DateTimeOffset.UtcNow);
            }

            switch (parsed.Type)
            {
                case HeaderType.Broadcast:
                {
                    TaskCompletionSource broadcastSignal;

                    using (_lock.EnterScope())
                    {
                        if (_cycleIsRunning)
                        {
                            // Terminar ciclo actual
                            _stopwatch?.Stop();
                            
                            // A stopped stopwatch's elapsed time is the interval from the previous
                            // broadcast to this one. A zero reading is skipped so that 0 can keep
                            // meaning "unknown".
                            if (_stopwatch is not null && _stopwatch.ElapsedMilliseconds > 0)
                                _lastBroadcastIntervalMs = _stopwatch.ElapsedMilliseconds;
                           
                            // The stopwatch started when this line began processing becomes the
                            // cycle clock. Slots are therefore measured from about the time the
                            // broadcast was read, not from the end of this handler.
                            _stopwatch = stopwatch;
                            // Clearing the local keeps the finally block from stopping the
                            // stopwatch that now times the cycle.
                            stopwatch  = null;
                            _broadcastCycle++;
                        }
                        else
                        {
                            // Primer ciclo
                            _cycleIsRunning = true;
                           
                            _stopwatch = stopwatch;
                            stopwatch  = null;
                            _broadcastCycle = 1;
                            
                            // This releases every sender parked in TrySendMessageAsync before the
                            // first broadcast. Its only other completion is StopAsync setting
                            // false, which also tells those senders to give up.
                            _stopwatchNotStartedCompletionSource.TrySetResult(true);
                        }

                        // The signal is swapped under the lock and completed outside it. Waiters
                        // that took the old signal wake now, and anyone reading after the swap
                        // waits for the following broadcast.
                        broadcastSignal = _broadcastSignal;
                        _broadcastSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    }

                    // The signal was created with RunContinuationsAsynchronously, so completing it
                    // here does not run waiting senders on this receive thread.
                    broadcastSignal.TrySetResult();
                    
                    _logger.LogInformation("Broadcast received - Cycle #{Cycle}", _broadcastCycle);

                    var broadcast = parsed as Broadcast;
                    PublishInBackground(MqttTopicHelper.SensorBroadcastTopic(_sensorId), JsonSerializer.Serialize(broadcast));

                    break;
                }
                case HeaderType.Error:
                {
                    // The publish and the completion happen under the same lock that
                    // HandleSensorCommandAsync uses to install a new command. This keeps a reply
                    // from being routed to the topic of a command registered in between.
                    using (_commandResponseLock.EnterScope())
                    {
                        if (!string.IsNullOrEmpty(_pendingResponseTopic))
                            PublishInBackground(_pendingResponseTopic, JsonSerializer.Serialize(parsed));
                        
                        _commandResponseCompletionSource?.TrySetResult(true);
                    }
                    break;
                }
                default:
                {
                    using (_commandResponseLock.EnterScope())
                    {
                        if (!string.IsNullOrEmpty(_pendingResponseTopic))
                            PublishInBackground(_pendingResponseTopic, JsonSerializer.Serialize(parsed));

                        // Unsolicited frames are still forwarded to the pending response topic,
                        // but they do not count as the answer to the pending command.
                        if (!HeaderTypeHelper.IsUnsolicited(parsed.Type))
                            _commandResponseCompletionSource?.TrySetResult(true);
                    }
                    break;
                }
            }

            _logger.LogInformation("{Date} - Serial message received: {Line}", DateTimeOffset.Now, line);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing message received from the serial port: {Line}", line);
        }
        finally
        {
            stopwatch?.Stop();
        }
    }

    private async Task<bool> TrySendMessageAsync(string message, CancellationToken ct)
    {
        if (_isStopping) 
            return false;
        
        try
        {
            long currentCycle;
            Stopwatch? localStopwatch;
            
            using (_lock.EnterScope())
            {
                localStopwatch = _stopwatch;
                currentCycle   = _broadcastCycle;
            }

            if (_slots.Length == 0)
            {
                _logger.LogError("No valid transmit slots are configured. Message hasn't been sent: {Message}", message);
                return false;
            }

            // No running cycle clock means no broadcast has been seen on this connection yet. The
            // sender waits for the first broadcast or for cancellation, then reads the cycle state
            // again.
            if (localStopwatch is null || !localStopwatch.IsRunning)
            {
                // This source is completed once and never replaced. After a port reset it is
                // already set, so this wait returns immediately and the loop below checks the new
                // state.
                var stopwatchStarted = await _stopwatchNotStartedCompletionSource.Task.WaitAsync(ct);

                using (_lock.EnterScope())
                {
                    localStopwatch = _stopwatch;
                    currentCycle   = _broadcastCycle;
                }

                if (!stopwatchStarted || localStopwatch is null)
                {
                    _logger.LogError("Stopwatch failed to start. Message hasn't been sent.");
                    return false;
                }
            }

            bool messageSent = false;

            _logger.LogDebug("Waiting for slot - Cycle #{Cycle}", currentCycle);
            
            while (!messageSent && !_isStopping && !ct.IsCancellationRequested)
            {
                // 1) Actualizar estado de ciclo si hubo nuevo broadcast
                long newCurrentCycle;
                Stopwatch? currentCycleStopwatch;

                using (_lock.EnterScope())
                {
                    newCurrentCycle = _broadcastCycle;
                    currentCycleStopwatch = _stopwatch;
                }

                // A broadcast that arrives during the wait restarts the slot clock, so the slot
                // offsets are recalculated from the new stopwatch.
                if (newCurrentCycle != currentCycle)
                {
                    _logger.LogInformation("New broadcast detected (Cycle {OldCycle} → {NewCycle}). Restarting slot calculation for message: {Message}", currentCycle, newCurrentCycle, message);
                    currentCycle   = newCurrentCycle;
                    localStopwatch = currentCycleStopwatch;
                }

                // 2) Comprobar estado del puerto: lo fijamos durante todo el intento de envío.
                if (!IsPortOpen())
                {
                    _logger.LogDebug("Serial port closed - waiting for reconnection...");
                    await Task.Delay(500, ct);
                    continue;
                }

                // If broadcasts have stopped (sensor not transmitting, or the
                // cycle wound down), nothing is going to open a slot: send
                // now rather than idling out the send timeout.
                if (!IsBroadcastActive())
                {
                    _logger.LogInformation("Broadcast stopped while waiting for a slot; sending directly: {Message}", message);

                    var sentDirect = await TrySendMessageDirectAsync(message, ct);
                    
                    return sentDirect;
                }

                // Calcular próximo envío
                var cycleElapsed = localStopwatch.ElapsedMilliseconds;

                int? nextSendSlot = null;
                foreach (var slot in _slots)
                {
                    // A slot stays selectable until the end of the slot minus the buffer, because
                    // slot N spans N*SlotDurationMs up to (N+1)*SlotDurationMs. With 200ms slots,
                    // a 5ms buffer and slots [2, 4], slot 2 is chosen while less than 595ms have
                    // elapsed since the broadcast, and slot 4 while less than 995ms have elapsed.
                    var slotStart = (long)(slot + 1) * _slotDurationMs;
                    if (slotStart - _slotBuffer > cycleElapsed)
                    {
                        nextSendSlot = slot;
                        break;
                    }
                }

                // Every configured slot has passed in this cycle, so the sender waits for the next
                // broadcast. That wait lasts at most 1000ms before the loop checks again.
                if (nextSendSlot is null)
                {
                    // Todos los slots han pasado → esperar al siguiente broadcast.
                    _logger.LogDebug("All slots in cycle #{Cycle} have closed - waiting for the next broadcast.", currentCycle);
                    await WaitForNextBroadcastAsync(ct);
                    continue;
                }

                // The slot window is measured from the broadcast. Slot 2 of 200ms runs from 400 to
                // 600ms after the stopwatch was started for that broadcast.
                var nextSlotStart = nextSendSlot.Value * _slotDurationMs;
                var nextSlotEnd   = nextSlotStart + _slotDurationMs;

                // Antelación total antes del slot
                var preDelay = (nextSlotStart + _slotBuffer - localStopwatch.ElapsedMilliseconds) - _delayBufferMs;
                if (preDelay > 0)
                {
                    _logger.LogDebug("Waiting {Ms}ms for slot {Slot} (Cycle #{Cycle})", preDelay, nextSendSlot, currentCycle);
                    await Task.Delay((int)preDelay, ct);
                }

                // Latencia extra para asegurar llegar al slot
                var extraPreSend = (nextSlotStart + _slotBuffer - localStopwatch.ElapsedMilliseconds);
                if (extraPreSend > 0)
                    await Task.Delay((int)extraPreSend, ct);

                // Ventana de escritura
                var writeWindow = (nextSlotEnd - _slotBuffer - localStopwatch.ElapsedMilliseconds);
                // The delays can return early. If the stopwatch has not reached the slot yet, the
                // loop yields 1ms and recomputes everything, the slot choice included.
                if (localStopwatch.ElapsedMilliseconds < nextSlotStart)
                {
                    // Aún no estamos en él (por desfase), ceder ligeramente y re-evaluar.
                    await Task.Delay(1, ct);
                    continue;
                }

                // Zero or less means the slot ended while waiting, so the loop picks the next slot
                // or waits for the next broadcast.
                if (writeWindow <= 0)
                {
                    _logger.LogDebug("Slot {Slot} closed while waiting - re-selecting.", nextSendSlot);

                    continue;
                }

                // Intentar el envío real en el slot.
                // We pin the port for this attempt so a concurrent reset cannot close or
                // dispose it underneath the write.
                var sp = AcquirePort();
                if (sp is not null)
                {
                    var opened = false;

                    try
                    {
                        if (sp.IsOpen)
                        {
                            opened = true;

                            try
                            {
                                // Never block forever if the port is blocked.
                                sp.WriteTimeout = ClampWriteTimeout(writeWindow);

                                var frame = Utils.ToSerial(message);

                                // Write sends the entire frame. Because the port is pinned, no concurrent
                                // reset can dispose it during this call.
                                sp.Write(frame, 0, frame.Length);

                                _logger.LogInformation("Serial Message sent in Slot {Slot} (Cycle #{Cycle}): {Message}", nextSendSlot, currentCycle, message);
                                messageSent = true;
                            }
                            catch (TimeoutException toe)
                            {
                                _logger.LogWarning(toe, "Timeout sending message SerialPort: {Message}", message);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error sending message SerialPort: {Message}", message);
                            }
                        }
                    }
                    finally
                    {
                        ReleasePort(sp);
                    }

                    if (opened)
                    {
                        // Pequeña espera final dentro del ventana de slot (si aún sobra).
                        var post = nextSlotEnd - localStopwatch.ElapsedMilliseconds;
                        // After a write the loop sleeps out the rest of this slot. This only
                        // matters when the write failed and the loop retries: it then moves on to
                        // a later slot instead of writing into the same one again.
                        if (post > 0)
                        {
                            await Task.Delay((int)post, ct);
                        }
                    }
                }
            }

            // The loop can also end because the service is stopping. That case leaves this warning
            // out.
            if (!messageSent && ct.IsCancellationRequested)
            {
                _logger.LogWarning("Gave up waiting for a transmit slot after {Ms}ms: {Message}", _sendTimeoutMs, message);
            }

            return messageSent;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Gave up waiting for a transmit slot after {Ms}ms: {Message}", _sendTimeoutMs, message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in TrySendMessageAsync.");
            return false;
        }
    }

    // Limits the write timeout to the usable part of a slot.
    private int ClampWriteTimeout(long ms)
    {
        // The upper bound is the slot length minus DelayBufferMs. With 200ms slots and a 10ms
        // delay buffer, no slotted write may block for more than 190ms, and a negative window
        // becomes 0.
        var max = Math.Max(0, _slotDurationMs - _delayBufferMs);

        if (ms < 0)
            return 0;

        if (ms > max)
            return max;

        return (int)ms;
    }

    /// <summary>
    /// True while broadcasts are actually arriving. A command written now would receive
    /// an answer, so it is worth waiting for the slot it deserves; when this is false,
    /// waiting blindly just burns the whole send timeout.
    /// </summary>
    private bool IsBroadcastActive()
    {
        using (_lock.EnterScope())
        {
            // Until two broadcasts have been seen there is no measured interval, so this reports
            // "active" and leaves the slotted path to wait for the first broadcast.
            if (!_cycleIsRunning || _stopwatch is not { IsRunning: true } || _lastBroadcastIntervalMs <= 0)
                return true; // No cadence established yet; the per-slot path handles it.

            // Broadcasts count as stale after three intervals, but never sooner than 3000ms. A
            // 2000ms interval gives 6000ms. A 500ms interval gives 1500ms, which is raised to
            // 3000ms.
            var freshnessBudgetMs = Math.Max(_lastBroadcastIntervalMs * BroadcastIdleFactor, MinBroadcastIdleMs);

            // The cycle stopwatch restarts on every broadcast, so its elapsed time is the time
            // since the last broadcast.
            return _stopwatch.ElapsedMilliseconds <= freshnessBudgetMs;
        }
    }

    private async Task WaitForNextBroadcastAsync(CancellationToken ct)
    {
        TaskCompletionSource broadcastSignal;
        using (_lock.EnterScope())
        {
            broadcastSignal = _broadcastSignal;
        }

        try
        {
            // Timeout de seguridad: si el sensor cae, evitar bucle infinito silencioso.
            await broadcastSignal.Task.WaitAsync(TimeSpan.FromMilliseconds(BroadcastWaitTimeoutMs), ct);
        }
        catch (TimeoutException)
        {
            _logger.LogDebug("No broadcast received within {Ms}ms while waiting for a transmit slot.", BroadcastWaitTimeoutMs);
            // No abortar: volvemos al while y reintentamos con el stopwatch actual.
        }
    }
    
    // "Send immediately" — used when the sensor has stopped broadcasting or the command
    // bypasses the timing protocol. We skip the broadcast-slot timing entirely.
    private async Task<bool> TrySendMessageDirectAsync(string message, CancellationToken ct)
    {
        if (_isStopping)
            return false;

        try
        {
            // Pin the port for this write so a concurrent reset cannot close or dispose it
            // while we write.
            var sp = AcquirePort();

            if (sp is null)
            {
                _logger.LogError("Serial port is not open. Message hasn't been sent.");
                return false;
            }

            try
            {
                if (!sp.IsOpen)
                {
                    _logger.LogError("Serial port is not open. Message hasn't been sent.");
                    return false;
                }

                var frame = Utils.ToSerial(message);

                // Direct writes use a fixed 1000ms timeout, because there is no slot window to fit
                // into.
                sp.WriteTimeout = BroadcastWaitTimeoutMs;
                sp.Write(frame, 0, frame.Length);

                _logger.LogInformation("Serial Message sent (direct): {Message}", message);
                return true;
            }
            finally
            {
                ReleasePort(sp);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in TrySendMessageDirectAsync: {Message}", message);
            return false;
        }
    }
    
    /// <summary>
    /// Restores the last known good port written by a previous run of the service, if any.
    /// A missing or unreadable state file is non-fatal: the service simply starts blind.
    /// </summary>
    private void LoadPersistedState()
    {
        try
        {
            if (!File.Exists(_stateFilePath))
                return;

            var json = File.ReadAllText(_stateFilePath);

            var state    = JsonSerializer.Deserialize<SerialBridgeState>(json);
            var portName = state?.LastKnownGoodPortName;

            // An empty or whitespace name is ignored, so a blank state file does not override
            // normal discovery.
            if (string.IsNullOrWhiteSpace(portName))
                return;

            _lastKnownGoodPortName = portName;

            _logger.LogInformation("Restored last known good serial port from a previous run: {PortName}.", portName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read serial bridge state from {Path}.", _stateFilePath);
        }
    }

    // Written to serial-bridge.json. Failures are logged and ignored: losing this
    // state only costs the next start one port probe.
    private async Task PersistLastKnownGoodPortAsync(string portName)
    {
        try
        {
            var directory = Path.GetDirectoryName(_stateFilePath);

            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Write-then-move, so a reader never observes a torn file.
            var json    = JsonSerializer.Serialize(new SerialBridgeState { LastKnownGoodPortName = portName });
            var tempPath = _stateFilePath + ".tmp";

            // Write to a temporary file and replace the target, so that LoadPersistedState never
            // reads a half-written file.
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, _stateFilePath, overwrite: true);

            _logger.LogDebug("Persisted last known good serial port: {PortName}.", portName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist serial bridge state to {Path}.", _stateFilePath);
        }
    }
    
    // Prevents the port from being closed or disposed by another thread (e.g. background discovery retry) while it is being used.
    private SerialPort? AcquirePort()
    {
        using (_portLock.EnterScope())
        {
            if (_serialPort is null)
                return null;

            // Every successful AcquirePort must be matched by exactly one ReleasePort. Each caller
            // releases in a finally block, otherwise a replaced port would never be disposed.
            _portUsers++;
            return _serialPort;
        }
    }

    // Disposes a port that was replaced while in use, once the last holder lets go.
    private void ReleasePort(SerialPort sp)
    {
        SerialPort[] toDispose;

        using (_portLock.EnterScope())
        {
            _portUsers--;

            // Pending ports are disposed only when the count drops to zero. The counter is shared
            // across port instances, so any remaining user of any port delays disposal.
            if (_portUsers > 0 || _portsPendingDispose.Count == 0)
                return;

            toDispose = [.. _portsPendingDispose];

            _portsPendingDispose.Clear();
        }

        foreach (var port in toDispose)
        {
            var portToDispose = port;
            // Disposal runs on the thread pool, so closing the port does not happen on the
            // releasing thread, which may be the port's own receive callback.
            Task.Run(() => DisposeSerialPort(portToDispose));
        }
    }
    
    private bool IsPortOpen()
    {
        // Acquire the port so that no one (the monitor, background discovery), close or dispose it while this method is running.
        // The acquisition ensures that the value of IsOpen is 'stable' during our check.
        var sp = AcquirePort();

        if (sp is null)
            return false;

        try
        {
            return sp.IsOpen;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "IsOpen check failed.");
            return false;
        }
        finally
        {
            ReleasePort(sp);
        }
    }

    #endregion

    #region Port exploration

    private void StartPortExploration(CancellationToken cancellationToken)
    {
        lock (_explorationLock)
        {
            // A worker that is still running is left alone. The monitor calls this every tick
            // while the port is closed, and this check keeps it from starting a second
            // exploration.
            if (_portExplorationWorker is { IsCompleted: false })
                return;

            _portExplorationCts?.Dispose();
            _portExplorationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            _portExplorationWorker = Task.Run(() => PortExplorationLoopAsync(_portExplorationCts.Token),
                                              _portExplorationCts.Token);
        }
    }

    private async Task PortExplorationLoopAsync(CancellationToken token)
    {
        lock (_healthLock)
        {
            _healthService.UpdateSerialReceiverPortStatus(SerialHealthStatus.Connecting);
        }

        _logger.LogInformation("Starting serial port exploration ...");

        var failedPasses = 0;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Each pass starts from no port, so a port that was half set up by a failed pass
                // is released before probing again.
                ResetSerialPort();

                // 1) Scan known ports first
                var candidate = await GetSerialPort(_serialConfig.PortName, token);
                if (candidate is not null)
                {
                    await SetSerialPortAsync(candidate.Port, candidate.Residue);
                    break; // Salimos del bucle de exploración al encontrar el puerto correcto.
                }

                failedPasses++;

                // 2) Nothing broadcast on any port — the sensor may be silent
                // because a previous diagnostic dump was interrupted.
                if (failedPasses % WakeAttemptEveryPasses == 0)
                {
                    var woken = await TryWakeSilentSensorAsync(token);

                    if (woken is not null)
                    {
                        await SetSerialPortAsync(woken.Port, woken.Residue);
                        break;
                    }
                }

                _logger.LogWarning("Serial port not detected. Retrying in 5 seconds...");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                _logger.LogInformation("Serial port exploration canceled.");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error during serial port exploration. Retrying in 5 seconds...");
            }

            await Task.Delay(TimeSpan.FromSeconds(5), token);
        }
    }

    /// <summary>
    /// Looks for the port the sensor broadcasts on: the configured port if there is one,
    /// otherwise the last known good port first and then every other available port.
    /// </summary>
    private async Task<PortCandidate?> GetSerialPort(string? serialPortName, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return null;

        // If there's a port name in the configuration, try it first
        if (!string.IsNullOrEmpty(serialPortName))
            return await TryPort(serialPortName, TimeSpan.FromSeconds(3), cancellationToken);

        // Otherwise, search all available ports
        var ports = SerialPort.GetPortNames();

        // The port we used last time gets priority over the rest. This is what makes a
        // restart after a crash reconnect to the same port almost immediately, instead of
        // re-probing every other port on the box first.
        if (!string.IsNullOrEmpty(_lastKnownGoodPortName) &&
            ports.Contains(_lastKnownGoodPortName, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Trying the last known good port: {PortName}.", _lastKnownGoodPortName);

            var known = await TryPort(_lastKnownGoodPortName, TimeSpan.FromSeconds(3), cancellationToken);

            if (known is not null)
                return known;
        }

        // Skip the last known good port we have already tested above.
        foreach (var port in ports)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // The last known good port is skipped here because it was already tried above, so it
            // is not probed twice in one pass.
            if (!string.IsNullOrEmpty(_lastKnownGoodPortName) &&
                port.Equals(_lastKnownGoodPortName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var candidate = await TryPort(port, TimeSpan.FromSeconds(3), cancellationToken);

            if (candidate is not null)
                return candidate;
        }

        return null;
    }
    
    /// <summary>
    /// Sends the wake handshake and listens for a broadcast on the same port.
    /// </summary>
    private async Task<PortCandidate?> TryWakeSilentSensorAsync(CancellationToken ct)
    {
        if (_serialConfig.WakeSilentSensor == false)
            return null;

        // With no port name configured, a dump elsewhere could look like silence, and
        // reopening a port that is somebody else's cannot be justified. The last known
        // good port is ours: this service wrote this file.
        var portName = !string.IsNullOrEmpty(_serialConfig.PortName)
                           ? _serialConfig.PortName
                           : _lastKnownGoodPortName;

        if (string.IsNullOrEmpty(portName))
        {
            // This is logged once per service instance, because the condition does not change
            // until a port is found.
            if (!_wakeUnavailableLogged)
            {
                _wakeUnavailableLogged = true;

                _logger.LogWarning(
                                  "No broadcast found on any port. A sensor left stopped by an interrupted diagnostic dump " +
                                  "cannot be woken because no port is known to be ours - no SerialBridge.PortName is " +
                                  "configured and no previous run recorded one.");
            }

            return null;
        }

        _logger.LogWarning("No broadcast seen. Trying to wake a sensor that may have been left stopped, on {PortName}.", portName);

        var candidate = await TryPort(portName,
                                      TimeSpan.FromSeconds(WakeListenSeconds),
                                      ct,
                                      wakeCommands: SerialPortProbe.WakeCommands);

        return candidate;
    }

    private async Task<PortCandidate?> TryPort(string port, TimeSpan timeoutPerPort, CancellationToken ct,
                                               IReadOnlyList<string>? wakeCommands = null)
    {
        var result = await SerialPortProbe.TryPortAsync(port,
                                                        _lineSettings,
                                                        timeoutPerPort,
                                                        _logger,
                                                        ct,
                                                        wakeCommands);

        if (result is null)
            return null;

        try
        {
            var sensorId = Utils.GetSensorId(Utils.FromSerial(result.BroadcastLine));
            await SetSensorIdAsync(sensorId, ct);

            return new PortCandidate(result.Port, result.Residue);
        }
        catch (Exception ex)
        {
            // The sensor answered, but its identifier could not be extracted from the
            // broadcast or registered.
            result.Port.Dispose();

            if (ex is not OperationCanceledException)
                _logger.LogInformation(ex, "Error reading on port {PortName}.", port);

            return null;
        }
    }
    
    private async Task SetSerialPortAsync(SerialPort sp, string residue)
    {
        sp.WriteTimeout = _serialConfig.DefaultWriteTimeout ?? 190;
        sp.ReadTimeout  = _serialConfig.ReadTimeout ?? 190;

        // Remove the handlers first so they are never subscribed twice
        try
        {
            sp.DataReceived       -= SerialDataReceived;
            sp.ErrorReceived      -= SerialErrorReceived;
        }
        catch { /* ignorar si no estaba suscrito */ }

        // Counts are per connection.
        ResetSerialErrorCounts();

        using (_rxLock.EnterScope())
        {
            _rxBuffer.Clear();
            _rxBuffer.Append(residue);
        }

        // The receive buffer is seeded with the probe's leftover text before the port is published
        // and the handlers are attached. A partial line read during probing then joins the first
        // callback's data.
        using (_portLock.EnterScope())
        {
            _serialPort = sp;
        }

        sp.DataReceived += SerialDataReceived;
        sp.ErrorReceived += SerialErrorReceived;

        string? previousGoodPort;

        lock (_healthLock)
        {
            previousGoodPort       = _lastKnownGoodPortName;
            _lastKnownGoodPortName = sp.PortName;
            
            _healthService.UpdateSerialReceiverHealth(sp.PortName, SerialHealthStatus.Open, DateTimeOffset.UtcNow);
        }

        _logger.LogInformation("Serial Receiver listening on port: {SerialPort}", sp.PortName);

        // Persist outside the locked region — awaiting a file write there would leave
        // the lock held across the await, which is not allowed.
        if (!string.Equals(previousGoodPort, sp.PortName, StringComparison.OrdinalIgnoreCase))
            await PersistLastKnownGoodPortAsync(sp.PortName);

        // Republish Discovery after serial port reconnection (MQTT-only)
        if (_mqttClientService?.IsConnected == true && _sensorId is not null)
        {
            try
            {
                var discovery = new SensorDiscovery
                                {
                                    SensorIds = _availableSensorService.Sensors.ToArray()
                                };

                await _mqttClientService!.PublishAsync(
                                                       MqttTopicHelper.DiscoveryTopic(),
                                                       JsonSerializer.Serialize(discovery));

                _logger.LogInformation("Discovery message published after serial reconnection.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish discovery after reconnection.");
            }
        }
    }

    private void ResetSerialPort()
    {
        SerialPort? sp;
        var deferDispose = false;

        using (_portLock.EnterScope())
        {
            sp = _serialPort;

            if (sp is null)
                return;

            // Detach the field first so no new operation picks this port up.
            _serialPort = null;

            // If someone is using it, do NOT dispose here; the last holder does it when it releases.
            if (_portUsers > 0)
            {
                _portsPendingDispose.Add(sp);
                deferDispose = true;
            }
        }

        // Unsubscribe runs with the port excluded (outside the port lock) because the data callback takes that same
        // lock via AcquirePort and we need to guarantee the callback gets excluded. We also unsubscribe from the error
        // event to avoid any potential callbacks.
        try
        {
            sp.DataReceived  -= SerialDataReceived;
            sp.ErrorReceived -= SerialErrorReceived;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unsubscribe failed.");
        }

        if (!deferDispose)
            DisposeSerialPort(sp);

        // Clear the receive buffer so no half-processed residue survives into
        // the next port instance.
        using (_rxLock.EnterScope())
        {
            _rxBuffer.Clear();
        }

        // Reset cycle state
        using (_lock.EnterScope())
        {
            // Without this the next port's first broadcast would be taken as a later cycle, and
            // the interval would be measured across the reconnection.
            _cycleIsRunning          = false; // reset cycle so calculation is aligned to new sensor start!
            _broadcastCycle          = 0; // reset count no nothing is broken/confusing
            _lastBroadcastIntervalMs = 0;
        }
    }

    private void DisposeSerialPort(SerialPort sp)
    {
        // Assurance of unsubscribing (in case the events were not unsubscribed yet)
        try
        {
            sp.DataReceived  -= SerialDataReceived;
            sp.ErrorReceived -= SerialErrorReceived;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unsubscribe failed.");
        }

        // Close safely (ignore if it fails) and dispose.
        try
        {
            if (sp.IsOpen)
                sp.Close();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Close failed.");
        }

        try
        {
            sp.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dispose failed.");
        }
    }

    #endregion

    #region Serial monitor

    private void StartSerialMonitor(CancellationToken cancellationToken)
    {
        // An unfinished worker is never replaced, so a second StartAsync without a stop does not
        // start a second monitor.
        if (_serialMonitorWorker is { IsCompleted: false })
            return;

        _serialMonitorCts?.Dispose();
        _serialMonitorCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _serialMonitorWorker = Task.Run(() => SerialMonitorLoopAsync(_serialMonitorCts.Token), _serialMonitorCts.Token);
    }

    private async Task SerialMonitorLoopAsync(CancellationToken token)
    {
        var noBroadcastThreshold = TimeSpan.FromSeconds(_serialConfig.BroadcastTimeout ?? 90);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));

        // The 2s tick drives three things: reopening a closed port, flushing the error summary and
        // detecting a silent sensor.
        while (await timer.WaitForNextTickAsync(token))
        {
            if (_isStopping)
                return;
            
            DateTimeOffset? lastDataReceived;
            SerialHealthStatus currentStatus;
            
            lock (_healthLock)
            {
                lastDataReceived = _healthService.SerialReceiverHealth.LastDataReceived;
                currentStatus    = _healthService.SerialReceiverHealth.SerialPortStatus;
            }

            // 1) If the port is gone or disposed → start exploration (if it hasn't already started)
            if (!IsPortOpen())
            {
                // We log only the first time the port is observed as closed,
                // subsequent ticks stay silent until Exploration recovers it.
                if (currentStatus is not (SerialHealthStatus.Connecting or SerialHealthStatus.NoBroadcast))
                    _logger.LogWarning("The port is closed or it has been disposed.");
                
                StartPortExploration(token);
                continue;
            }

            // 2) If the port is open, but there is more than N seconds of no broadcast → RE-initialise
            // PeriodicTimer lets the diagnostic aggregate be emitted even while reading has stopped.
            ReportSerialErrors();
            
            if (lastDataReceived is not null)
            {
                // A reconnection that is already under way is not restarted because of old data
                // timestamps.
                if (currentStatus is not (SerialHealthStatus.Connecting or SerialHealthStatus.NoBroadcast))
                {
                    var elapsed = DateTimeOffset.UtcNow - lastDataReceived.Value;
                    
                    // The default threshold is 90s. ResetSerialPort clears the cycle state before
                    // a fresh exploration starts.
                    if (elapsed > noBroadcastThreshold)
                    {
                        lock (_healthLock)
                        {
                            _healthService.UpdateSerialReceiverPortStatus(SerialHealthStatus.NoBroadcast);
                        }
                        
                        _logger.LogWarning("The broadcast has not been received for {Seconds}s. Starting reconnection.", elapsed.TotalSeconds.ToString("F0"));

                        // Free on demand (Close + Dispose) and launch a new exploration
                        ResetSerialPort();
                        StartPortExploration(token);
                    }
                }
            }
        }
    }

    #endregion

    #region Fields

    private string    _sensorId;
    private SerialPort? _serialPort;
    private bool      _cycleIsRunning;
    private Stopwatch?          _stopwatch;

    // Guard: prevents the send method from operating while stopping
    private bool _isStopping;

    // Control del ciclo/broadcast
    private long              _broadcastCycle;          // Número del broadcast actual
    // Receive buffer cap. Line-delimited messages never approach this; exceeding it means
    // lines are not arriving and would otherwise grow without bound.
    private const    int  MaxReceiveBufferLength   = 65536;
    private const    int  BroadcastWaitTimeoutMs   = 1000;
    private const    int  BroadcastIdleFactor      = 3;      // No broadcast for this many intervals → the sensor has stopped.
    private const    int  MinBroadcastIdleMs       = 3000;   // Floor for the idle threshold, so a fast cadence cannot make us impatient.
    private long              _lastBroadcastIntervalMs;         // Last observed time between broadcasts (ms). 0 = unknown.

    // Timeout for the whole send (wait for the first broadcast + transmit slot).
    private readonly int _sendTimeoutMs;
    private readonly int _responseTimeoutMs;

    private CancellationTokenSource? _serviceCts;       // Cancelled when the service stops
    private readonly SerialLineSettings                       _lineSettings;         // How the port is opened (baud, bits, parity, stop bits).
    
    // Publishes do not wait for the remote broker. _publishFailing is the
    // "failure run already reported" latch.
    private int  _publishFailing;
    // Receive-path errors. The port's ErrorReceived event tells us something went wrong
    // (framing, overrun, ...); counting by type and flushing the count every 30s turns
    // repeated errors into one bounded summary.
    private const    int  SerialErrorReportIntervalSeconds = 30;
    private          long _serialErrorsSinceLastReport;
    
    private Task? _portExplorationWorker;
    private CancellationTokenSource? _portExplorationCts;
    
    // Serial Port monitor
    private string?           _lastKnownGoodPortName;   // The last serial port to respond with an actual response. Null until first time

    // Every this many failed discovery passes, send the wake handshake.
    private const int  WakeAttemptEveryPasses = 6;
    private const int  WakeListenSeconds      = 5;

    // Set the first time "no port known to wake" is logged. Without it, that warning
    // would repeat every wake interval for the rest of the service's life.
    private bool _wakeUnavailableLogged;
    
    private readonly string _stateFilePath;    // serial-bridge.json
    private int  _portUsers;                      // how many are using it now (IsPortOpen and send)
    
    private Task?                     _serialMonitorWorker;
    private CancellationTokenSource? _serialMonitorCts;

    private sealed class SerialBridgeState
    {
        public string? LastKnownGoodPortName { get; set; }
    }

    private sealed record PortCandidate(SerialPort Port, string Residue);

    #endregion
}
