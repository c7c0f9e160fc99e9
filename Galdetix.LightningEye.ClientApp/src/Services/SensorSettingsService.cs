/*
 * Keeps the client's view of one sensor: its latest configuration, whether it is currently
 * broadcasting, and the last alert it reported. Config, broadcast and command-progress events from
 * the MQTT service become service state and are raised again as ConfigUpdated,
 * SensorAvailabilityChanged and CommandOperationUpdated; config and broadcast handling is moved
 * onto the UI thread. Getters map the cached SensorSettings into editable data objects. Save and
 * action methods build command lists, serialize them to JSON and publish them to the sensor's
 * config topic through PublishConfigCommandAsync, which waits for the first progress update to
 * learn the operation ID that later updates are matched against. A diagnostic request has its own
 * wait, which completes with the commands of the final update, and most of these methods need a
 * config to have been received first.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services
{
    public class SensorSettingsService : ISensorSettingsService
    {
        /// <summary>
        /// Seconds without a broadcast before the sensor counts as unavailable; also the largest
        /// broadcast age for which SetInitialAvailability marks the sensor available.
        /// </summary>
        private const int SensorTimeoutSeconds = 10;
        /// <summary>
        /// How long after the last broadcast was received GetLastKnownStatus still reports its
        /// non-None alert while the sensor is unavailable.
        /// </summary>
        private static readonly TimeSpan LastKnownStatusHold = TimeSpan.FromMinutes(15);

        private readonly ILogger<SensorSettingsService> _logger;
        private readonly IMqttClientService _mqttService;
        private readonly IDialogService _dialogService;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// Restarted by each live broadcast, so a tick means none arrived within
        /// SensorTimeoutSeconds and the sensor is marked unavailable.
        /// </summary>
        private readonly DispatcherTimer _sensorTimeoutTimer;

        private SensorSettings _config;
        /// <summary>
        /// Only live broadcasts set this, and it supplies the sensor clock in GetSensorSettings;
        /// _lastKnownBroadcast can also be seeded by SetInitialAvailability, and only it is cleared
        /// on logout.
        /// </summary>
        private Broadcast _latestBroadcast;
        private Broadcast _lastKnownBroadcast;
        /// <summary>
        /// Local receive time for live broadcasts, but the sensor-reported time when seeded by
        /// SetInitialAvailability; LastKnownStatusHold is measured from it.
        /// </summary>
        private DateTimeOffset _lastKnownReceivedAt;
        /// <summary>
        /// Set from the first progress update after a publish and cleared when that operation
        /// reaches a final state; only updates carrying this ID are forwarded.
        /// </summary>
        private string _currentOperationId;
        /// <summary>
        /// Non-null while a diagnostic request is pending; while set, every progress update goes to
        /// the diagnostic path instead of the regular one.
        /// </summary>
        private TaskCompletionSource<SensorCommand[]> _diagnosticTcs;
        private string _diagnosticOperationId;
        /// <summary>
        /// Starts true so the first config after startup or login shows no toast; each published
        /// command sets it again, so the config that follows the user's own change is silent too.
        /// </summary>
        private bool _expectingConfigUpdate = true;

        public event EventHandler ConfigUpdated;
        public event EventHandler<ConfigChangeUpdate> CommandOperationUpdated;
        public event EventHandler<bool> SensorAvailabilityChanged;

        public SensorSettingsService(
            ILogger<SensorSettingsService> logger,
            IMqttClientService mqttService,
            IDialogService dialogService,
            IAuthenticationService authenticationService)
        {
            _logger = logger;
            _mqttService = mqttService;
            _dialogService = dialogService;
            _authenticationService = authenticationService;

            // A DispatcherTimer raises Tick through the UI dispatcher, the same thread that
            // OnUiThread moves the other state changes onto.
            _sensorTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SensorTimeoutSeconds) };
            _sensorTimeoutTimer.Tick += OnSensorTimeoutTick;

            _mqttService.ConfigRecived += ConfigRecived;
            _mqttService.CommandOperationUpdated += OnCommandOperationUpdated;
            _mqttService.BroadcastReceived += BroadcastReceived;

            // A disconnect is only noticed directly when the MQTT service raises PropertyChanged;
            // otherwise the timeout timer catches it.
            if (_mqttService is INotifyPropertyChanged notifyPropertyChanged)
            {
                notifyPropertyChanged.PropertyChanged += OnMqttServicePropertyChanged;
            }

            _authenticationService.LoggedOut += OnLoggedOut;
        }

        public bool HasSettings { get; private set; }

        public bool IsSensorAvailable { get; private set; }

        /// <summary>
        /// False when no config is held or any level of the module list is missing.
        /// </summary>
        public bool IsLightningEyeModuleActive =>
            _config?.ActiveModuleList?.ActiveModules?.Contains(ModulesEnum.LightningEye) ?? false;

        /// <summary>
        /// Returns to the state before the first config: the next config is silent, settings are
        /// gone, the last-known alert is dropped and the sensor is marked unavailable.
        /// </summary>
        private void OnLoggedOut(object sender, EventArgs e)
        {
            _expectingConfigUpdate = true;
            HasSettings = false;
            _config = null;
            _lastKnownBroadcast = null;
            UpdateAvailability(false);
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread; otherwise it is queued and the
        /// caller returns before it runs.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
                return;
            }

            Dispatcher.UIThread.Post(action);
        }

        private void BroadcastReceived(object sender, Broadcast e)
        {
            OnUiThread(() =>
            {
                // Receipt is stamped with the local clock, so the hold in GetLastKnownStatus
                // counts from arrival, not from the sensor's own time.
                _latestBroadcast = e;
                _lastKnownBroadcast = e;
                _lastKnownReceivedAt = DateTimeOffset.Now;
                // Forcing a restart stops and restarts the timer even when already available, so
                // each broadcast pushes the timeout back a full SensorTimeoutSeconds.
                UpdateAvailability(true, true);
            });
        }

        private void OnMqttServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IMqttClientService.ConnectionState))
            {
                OnUiThread(() =>
                {
                    // Only a disconnect changes availability here; after reconnecting the sensor
                    // stays unavailable until the next broadcast.
                    if (_mqttService.ConnectionState == MqttConnectionState.Disconnected)
                    {
                        UpdateAvailability(false);
                    }
                });
            }
        }

        private void OnSensorTimeoutTick(object sender, EventArgs e)
        {
            UpdateAvailability(false);
        }

        /// <summary>
        /// Stops the timer when going unavailable or when a restart is forced, raises
        /// SensorAvailabilityChanged only when the value actually flips, then starts the timer
        /// whenever available is true; repeated calls with false raise nothing after the first.
        /// </summary>
        private void UpdateAvailability(bool available, bool forceTimerRestart = false)
        {
            if (!available || forceTimerRestart)
            {
                _sensorTimeoutTimer.Stop();
            }

            if (IsSensorAvailable != available)
            {
                IsSensorAvailable = available;
                SensorAvailabilityChanged?.Invoke(this, available);
            }

            if (available)
            {
                _sensorTimeoutTimer.Start();
            }
        }

        /// <summary>
        /// Sets availability from a broadcast handed in by the caller instead of one received live;
        /// a null broadcast marks the sensor unavailable.
        /// </summary>
        public void SetInitialAvailability(Broadcast latestBroadcast)
        {
            if (latestBroadcast == null)
            {
                UpdateAvailability(false);
                return;
            }

            // The stored broadcast is replaced only if none is held, it is for another sensor, or
            // the supplied one is newer by sensor time, so an older broadcast cannot overwrite a
            // fresher live one.
            if (_lastKnownBroadcast == null
                || _lastKnownBroadcast.SensorId != latestBroadcast.SensorId
                || _lastKnownBroadcast.CurrentSensorDateTime < latestBroadcast.CurrentSensorDateTime)
            {
                _lastKnownBroadcast = latestBroadcast;
                _lastKnownReceivedAt = latestBroadcast.CurrentSensorDateTime;
            }

            // Example: a broadcast 8 seconds old marks the sensor available and starts the timer,
            // one 12 seconds old marks it unavailable; a negative age, with the sensor clock
            // ahead, also counts as available.
            var age = DateTimeOffset.Now - latestBroadcast.CurrentSensorDateTime;
            var isAvailable = age.TotalSeconds <= SensorTimeoutSeconds;
            UpdateAvailability(isAvailable);
        }

        /// <summary>
        /// Returns a value only while the sensor is unavailable, for the matching sensor ID, with a
        /// non-None alert received within 15 minutes; an alert received 10 minutes ago is returned
        /// with the sensor's timestamp, one received 16 minutes ago gives null.
        /// </summary>
        public (AlertLevel, DateTimeOffset)? GetLastKnownStatus(string sensorId)
        {
            if (IsSensorAvailable)
            {
                return null;
            }

            var broadcast = _lastKnownBroadcast;
            if (broadcast == null || broadcast.SensorId != sensorId)
            {
                return null;
            }

            if (broadcast.AlertLevel == AlertLevel.None || DateTimeOffset.Now - _lastKnownReceivedAt > LastKnownStatusHold)
            {
                return null;
            }

            return (broadcast.AlertLevel, broadcast.CurrentSensorDateTime);
        }

        /// <summary>
        /// Every config replaces the cache; the toast is shown only when the config was not
        /// expected after startup, login or one of this client's own commands.
        /// </summary>
        private void ConfigRecived(object sender, SensorSettings e)
        {
            OnUiThread(() =>
            {
                _config = e;
                HasSettings = true;

                if (_expectingConfigUpdate)
                {
                    _expectingConfigUpdate = false;
                }
                else
                {
                    _dialogService.ShowToast(ToastType.Info, Resources.Toast_ConfigChange_Message, ToastLocation.Top, 3, null);
                }

                // Raised after the cache and HasSettings are updated, so handlers can read the new
                // settings at once.
                ConfigUpdated?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Not moved to the UI thread; it runs on whatever thread raises the MQTT event. While a
        /// diagnostic is pending it handles every update and returns early, so regular tracking is
        /// left untouched.
        /// </summary>
        private void OnCommandOperationUpdated(object sender, ConfigChangeUpdate update)
        {
            if (_diagnosticTcs != null)
            {
                // The first update seen after the diagnostic request is taken as belonging to it;
                // updates with any other ID are then dropped.
                _diagnosticOperationId ??= update.OperationId;

                if (update.OperationId == _diagnosticOperationId)
                {
                    CommandOperationUpdated?.Invoke(this, update);

                    // Any of the four final states, Failed included, completes the wait normally
                    // with the update's commands; the fields are cleared before TrySetResult so
                    // continuations see no pending diagnostic.
                    if (update.State is ConfigChangeState.Failed or ConfigChangeState.Completed or ConfigChangeState.CompletedWithWarnings or ConfigChangeState.TimedOut)
                    {
                        var tcs = _diagnosticTcs;
                        _diagnosticTcs = null;
                        _diagnosticOperationId = null;
                        tcs.TrySetResult(update.Commands);
                    }
                }

                return;
            }

            // Updates for other operations, or arriving while no ID is tracked, are ignored; the
            // ID is set by the handler in PublishConfigCommandAsync.
            if (_currentOperationId != null && _currentOperationId == update.OperationId)
            {
                CommandOperationUpdated?.Invoke(this, update);

                if (update.State == ConfigChangeState.Completed || update.State == ConfigChangeState.CompletedWithWarnings
                    || update.State == ConfigChangeState.TimedOut
                    || update.State == ConfigChangeState.Failed)
                {
                    // Once cleared, later updates with the same ID are no longer forwarded.
                    _currentOperationId = null;
                }
            }
        }

        /// <summary>
        /// Throws when no config is held; warning levels are cast straight to AlertLevel, so their
        /// numeric values must match that enum.
        /// </summary>
        public LightningSettingsData GetLightningSettings()
        {
            _logger.LogDebug("Getting Lightning Settings");

            if (_config == null)
            {
                _logger.LogError("Config is null. Cannot retrieve Lightning Settings.");
                throw new InvalidOperationException("Configuration has not been received yet. Cannot retrieve Lightning Settings.");
            }

            var sysConfig = _config.SysConfig;

            // InhibitRelays is derived: StartMin 0 and EndMin 0 give false, and any non-zero end
            // of the window gives true.
            return new LightningSettingsData
            {
                Range1Radius = sysConfig.RangeDistanceThresholds.Range1,
                Range1ActiveLevel = (AlertLevel)sysConfig.RangeWarningLevels.Level1,
                Range2Radius = sysConfig.RangeDistanceThresholds.Range2,
                Range2ActiveLevel = (AlertLevel)sysConfig.RangeWarningLevels.Level2,
                Range3Radius = sysConfig.RangeDistanceThresholds.Range3,
                Range3ActiveLevel = (AlertLevel)sysConfig.RangeWarningLevels.Level3,
                Range4Radius = sysConfig.RangeDistanceThresholds.Range4,
                Range4ActiveLevel = (AlertLevel)sysConfig.RangeWarningLevels.Level4,
                StrongElectricField = sysConfig.FeatureWarningLevels.F1,
                ChargedPrecipitation = sysConfig.FeatureWarningLevels.F2,
                ElectricFieldThresholdLevel = sysConfig.ElectricFieldThreshold.Level,
                SevereStorm = sysConfig.FeatureWarningLevels.F3,
                SevereStormRange = sysConfig.SevereStorm.DistanceThreshold,
                SevereStormLightningRate = sysConfig.SevereStorm.FlashCountThreshold,
                CautionPersistence = sysConfig.WarningPersistenceSecs.Warning1Secs,
                CautionTriggersRequired = sysConfig.TriggerFlashesPerWarning.Level1Flashes,
                WarningPersistence = sysConfig.WarningPersistenceSecs.Warning2Secs,
                WarningTriggersRequired = sysConfig.TriggerFlashesPerWarning.Level2Flashes,
                AlertPersistence = sysConfig.WarningPersistenceSecs.Warning3Secs,
                AlertTriggersRequired = sysConfig.TriggerFlashesPerWarning.Level3Flashes,
                InhibitRelays = sysConfig.RelayInactiveWindow.StartMin != 0 || sysConfig.RelayInactiveWindow.EndMin != 0,
                RelayStartTime = sysConfig.RelayInactiveWindow.StartMin,
                RelayEndTime = sysConfig.RelayInactiveWindow.EndMin,
                Relay1TriggerCondition = sysConfig.RelaySelection.Relay1,
                Relay2TriggerCondition = sysConfig.RelaySelection.Relay2,
                Relay3TriggerCondition = sysConfig.RelaySelection.Relay3
            };
        }

        /// <summary>
        /// Null until a config is received; otherwise the coordinates stored in the sensor's
        /// config.
        /// </summary>
        public GeoPosition? GetSensorLocation()
        {
            if (_config == null)
            {
                return null;
            }

            return new GeoPosition(_config.SysConfig.Latitude, _config.SysConfig.Longitude);
        }

        /// <summary>
        /// Returns 35 when no config is held or the ExtendedRange module is not active, and 83 when
        /// it is.
        /// </summary>
        public int GetMaximumRange()
        {
            if (_config == null)
            {
                return 35;
            }

            var hasExtendedRange = _config?.ActiveModuleList?.ActiveModules?.Contains(ModulesEnum.ExtendedRange) ?? false;
            return hasExtendedRange ? 83 : 35;
        }

        public int GetMinimumRange()
        {
            return 1;
        }

        /// <summary>
        /// The data is turned into a command together with the current settings, so this throws
        /// like GetLightningSettings when no config is held.
        /// </summary>
        public async Task SaveLightningSettingsAsync(LightningSettingsData data)
        {
            _logger.LogDebug("Saving Lightning Settings");
            var current = GetLightningSettings();
            var commandJson = data.ToCommand(current);
            await PublishConfigCommandAsync(commandJson);
        }

        public SensorSettingsData GetSensorSettings()
        {
            _logger.LogDebug("Getting Sensor Settings");

            if (_config == null)
            {
                _logger.LogError("Config is null. Cannot retrieve Sensor Settings.");
                throw new InvalidOperationException("Configuration has not been received yet. Cannot retrieve Sensor Settings.");
            }

            // SensorDateTime comes from the last live broadcast and is null before one arrives;
            // both distances always start at 0, and the direction finder counts as connected only
            // when its status equals 1.
            return new SensorSettingsData
            {
                Latitude = _config.SysConfig.Latitude,
                Longitude = _config.SysConfig.Longitude,
                SensorDateTime = _latestBroadcast?.CurrentSensorDateTime,
                ActiveModules = _config.ActiveModuleList?.ActiveModules ?? Array.Empty<ModulesEnum>(),
                ActualDistance = 0,
                ReportedDistance = 0,
                SiteCorrectionFactor = _config.SysConfig.SiteCorrectionFactor,
                DirectionFinderOffset = _config.SysConfig.DirectionFinder.Offset,
                IsDirectionFinderConnected = _config.SysConfig.DirectionFinder.ConnectionStatus == 1
            };
        }

        /// <summary>
        /// Needs the current settings from the cache, so it throws when no config is held.
        /// </summary>
        public async Task SaveSensorSettingsAsync(SensorSettingsData data)
        {
            _logger.LogDebug("Saving Sensor Settings");
            var current = GetSensorSettings();
            var commandJson = data.ToCommand(current);
            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// The factor is not computed here; both distances go in one SiteCorrectionFactor command
        /// followed by Save, in that order and in a single publish.
        /// </summary>
        public async Task CalculateSiteCorrectionFactorAsync(double actualDistance, double reportedDistance)
        {
            _logger.LogDebug("Calculating Site Correction Factor: Actual={ActualDistance}, Reported={ReportedDistance}", actualDistance, reportedDistance);

            var commands = new List<SensorCommand>
            {
                SensorCommand.From(CommandType.SiteCorrectionFactor, actualDistance, reportedDistance),
                SensorCommand.From(CommandType.Save)
            };

            var commandJson = JsonSerializer.Serialize(commands);
            await PublishConfigCommandAsync(commandJson);
        }

        public async Task StartSiteCharacterisationAsync()
        {
            _logger.LogDebug("Starting Site Characterisation");

            var commandJson = JsonSerializer.Serialize(new List<SensorCommand>
            {
                SensorCommand.From(CommandType.SiteCharacterisation)
            });

            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// The key must split into exactly two trimmed comma-separated parts: "abc, def" gives
        /// "abc" and "def", while one or three parts throw before anything is published.
        /// </summary>
        public async Task ActivateModuleAsync(string licenseKey)
        {
            _logger.LogDebug("Activating Module with license key");

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                throw new ArgumentException("License key cannot be empty", nameof(licenseKey));
            }

            var parts = licenseKey.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length != 2)
            {
                throw new ArgumentException("Invalid license key format. Expected: base,signature", nameof(licenseKey));
            }

            var commands = new List<SensorCommand>
            {
                SensorCommand.From(CommandType.ActivateModule, parts[0], parts[1])
            };

            var commandJson = JsonSerializer.Serialize(commands);
            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// Not async, so an out-of-range number throws to the caller directly instead of through
        /// the returned task; only relays 1 to 3 are accepted.
        /// </summary>
        public Task TestRelayAsync(int number)
        {
            _logger.LogDebug("Testing Relay {RelayNumber}", number);

            if (number < 1 || number > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(number), "Relay number must be between 1 and 3");
            }

            var commands = new List<SensorCommand>
            {
                SensorCommand.From(CommandType.TestRelay, number)
            };

            var commandJson = JsonSerializer.Serialize(commands);
            return PublishConfigCommandAsync(commandJson);
        }

        public async Task StartFlashSignalGeneratorAsync()
        {
            _logger.LogDebug("Starting Flash Signal Generator");

            var commandJson = JsonSerializer.Serialize(new List<SensorCommand>
            {
                SensorCommand.From(CommandType.FlashSignalGenerator)
            });

            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// Sends StopBtd with the argument 5; like the other actions it returns once the operation
        /// has started, not when it ends.
        /// </summary>
        public async Task PauseBtdAsync()
        {
            _logger.LogDebug("Stopping BTD - Entering Maintenance Mode (STOPBTD)");

            var commands = new List<SensorCommand>
            {
                SensorCommand.From(CommandType.StopBtd, 5)
            };

            var commandJson = JsonSerializer.Serialize(commands);
            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// FactoryReset and Reset go in one batch, in the order of the list.
        /// </summary>
        public async Task RestoreFactorySettingsAsync()
        {
            _logger.LogDebug("Restoring factory settings (FACTORY-RESET + RESET)");

            var commandJson = JsonSerializer.Serialize(new List<SensorCommand>
            {
                SensorCommand.From(CommandType.FactoryReset),
                SensorCommand.From(CommandType.Reset)
            });

            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// Publishes directly instead of through PublishConfigCommandAsync, so
        /// _expectingConfigUpdate and _currentOperationId are untouched; the result arrives through
        /// OnCommandOperationUpdated, with up to 300 seconds allowed for a final state.
        /// </summary>
        public async Task<SensorCommand[]> GetDiagnosticFileAsync()
        {
            _logger.LogDebug("Requesting diagnostic file");

            if (_config == null)
            {
                _logger.LogError("Config is null. Cannot request diagnostic file.");
                throw new InvalidOperationException("Configuration has not been received yet. Cannot request diagnostic file.");
            }

            // Set before publishing so the first progress update cannot arrive before the handler
            // is ready to claim it.
            _diagnosticTcs = new TaskCompletionSource<SensorCommand[]>();
            _diagnosticOperationId = null;

            var commandJson = JsonSerializer.Serialize(new List<SensorCommand>
            {
                SensorCommand.From(CommandType.Diagnostic)
            });

            await _mqttService.PublishAsync(MqttTopicHelper.ServerSensorConfigTopic(_config.SysConfig.SensorId), commandJson);

            try
            {
                // On timeout both fields are cleared so later updates go back to the regular path,
                // and the caller gets InvalidOperationException instead of TimeoutException.
                return await _diagnosticTcs.Task.WaitAsync(TimeSpan.FromSeconds(300));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Timeout waiting for diagnostic operation to complete");
                _diagnosticTcs = null;
                _diagnosticOperationId = null;
                throw new InvalidOperationException("Diagnostic operation timed out");
            }
        }

        /// <summary>
        /// The file must exist and yield at least one command parsed for the Client role; otherwise
        /// it throws before anything is published.
        /// </summary>
        public async Task ExecuteCommandsFromFileAsync(string filePath)
        {
            _logger.LogDebug("Executing commands from file: {FilePath}", filePath);

            if (_config == null)
            {
                _logger.LogError("Config is null. Cannot execute commands from file.");
                throw new InvalidOperationException("Configuration has not been received yet. Cannot execute commands.");
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Command file not found.", filePath);
            }

            var lines = await File.ReadAllLinesAsync(filePath);
            var commands = SensorCommand.ParseFromLines(lines, CommandRole.Client);

            if (commands.Length == 0)
            {
                throw new InvalidOperationException("No valid commands found in file.");
            }

            _logger.LogInformation("Executing {Count} commands from file", commands.Length);

            var commandJson = JsonSerializer.Serialize(commands);
            await PublishConfigCommandAsync(commandJson);
        }

        /// <summary>
        /// Waits up to 60 seconds only for the first progress update, not for completion; later
        /// progress reaches callers through the CommandOperationUpdated event.
        /// </summary>
        private async Task PublishConfigCommandAsync(string commandJson)
        {
            // Set before publishing so the config that results from this command shows no toast.
            _expectingConfigUpdate = true;

            var initialUpdateTcs = new TaskCompletionSource<string>();
            EventHandler<ConfigChangeUpdate> onInitialUpdate = (_, update) =>
            {
                // Tracked on the thread that brings the updates: the next ones may come before this
                // method resumes on the UI thread, and would be dropped.
                if (initialUpdateTcs.TrySetResult(update.OperationId))
                    _currentOperationId = update.OperationId;
            };

            try
            {
                // Subscribed before publishing so a fast first reply is not missed.
                _mqttService.CommandOperationUpdated += onInitialUpdate;

                await _mqttService.PublishAsync(MqttTopicHelper.ServerSensorConfigTopic(_config.SysConfig.SensorId), commandJson);

                // The first update from any operation is taken as this one's; TrySetResult makes
                // every later update a no-op for this handler.
                var operationId = await initialUpdateTcs.Task.WaitAsync(TimeSpan.FromSeconds(60));
                _logger.LogDebug("Started tracking config operation with ID: {OperationId}", operationId);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Timeout waiting for config operation response");
                _currentOperationId = null;
                // Only a timeout is turned into InvalidOperationException; exceptions from the
                // publish itself pass through unchanged.
                throw new InvalidOperationException("Configuration change request timed out");
            }
            finally
            {
                // Removed on every path so the handler cannot claim the operation ID of a later
                // command.
                _mqttService.CommandOperationUpdated -= onInitialUpdate;
            }
        }
    }
}
