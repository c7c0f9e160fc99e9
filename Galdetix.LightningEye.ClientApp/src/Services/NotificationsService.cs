/*
 * Keeps an in-memory list of notifications for the sensor the MQTT client currently follows, and
 * exposes it as two snapshots: active and past. LoadNotificationsAsync replaces the list with the
 * last seven days of API history for that sensor. It also seeds a per-sensor map of active flags
 * from that history. Each later broadcast for the same sensor is compared with that map by
 * BroadcastFlagsHelper.ProcessFlags, which closes notifications whose flags went away and adds new
 * ones at the front. Both paths change the list and the map under one lock and then raise
 * NotificationsChanged.
 */
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Services
{
    /// <summary>
    /// Manages the notification list (active and past) for the selected sensor.
    /// Loads history from the API, then updates from MQTT broadcasts using
    /// BroadcastFlagsHelper to detect flag transitions.
    /// </summary>
    public class NotificationsService : INotificationsService
    {
        /// <summary>
        /// Width of the history window: a load at time T asks the API for T minus 7 days up to T.
        /// </summary>
        private const int HistoryDays = 7;

        private readonly ILightningEyeApi _api;
        private readonly IMqttClientService _mqttClientService;
        private readonly ILogger<NotificationsService> _logger;
        /// <summary>
        /// Loaded history keeps the API's order, while notifications created from broadcasts are
        /// inserted at index 0.
        /// </summary>
        private readonly List<Notification> _notifications = new();
        /// <summary>
        /// Guards both _notifications and _activePerSensor, because the load path and the broadcast
        /// handler each change them.
        /// </summary>
        private readonly object _lock = new();

        // Tracks which flags are currently active per sensor (for detecting new/closed)
        private readonly Dictionary<string, Dictionary<SystemLevelStatusFlags, ActiveFlagNotification>> _activePerSensor = new();

        public event EventHandler? NotificationsChanged;

        /// <summary>
        /// Returns a new list copied under the lock, so callers can enumerate it while broadcasts
        /// keep changing the underlying list.
        /// </summary>
        public IReadOnlyList<Notification> CurrentNotifications
        {
            get
            {
                lock (_lock)
                    return _notifications.Where(n => n.IsActive).ToList();
            }
        }

        public IReadOnlyList<Notification> OlderNotifications
        {
            get
            {
                lock (_lock)
                    return _notifications.Where(n => !n.IsActive).ToList();
            }
        }

        public NotificationsService(
            ILightningEyeApi api,
            IMqttClientService mqttClientService,
            ILogger<NotificationsService> logger)
        {
            _api = api;
            _mqttClientService = mqttClientService;
            _logger = logger;

            // Broadcasts are handled from construction on, even before any history has been
            // loaded.
            _mqttClientService.BroadcastReceived += OnBroadcastReceived;
        }

        public async Task LoadNotificationsAsync()
        {
            var sensorId = _mqttClientService.CurrentSensorId;
            // With no current sensor nothing is cleared, so the previous list and map stay as they
            // were.
            if (string.IsNullOrEmpty(sensorId))
            {
                _logger.LogDebug("LoadNotifications skipped: no current sensor");
                return;
            }

            try
            {
                var toDate = DateTimeOffset.UtcNow;
                var fromDate = toDate.AddDays(-HistoryDays);

                // The request runs outside the lock, so a slow call does not block broadcast
                // handling. The result covers all sensors, and a null result becomes an empty
                // list.
                var history = await _api.GetNotificationsHistory(fromDate, toDate);
                var allNotifications = history?.ToList() ?? new List<Notification>();

                lock (_lock)
                {
                    _notifications.Clear();
                    // Both collections are reset together, so the active-flag map only reflects
                    // the freshly loaded sensor.
                    _activePerSensor.Clear();

                    // Filter notifications for the current sensor
                    var toDisplay = allNotifications
                        .Where(n => string.Equals(n.SensorId, sensorId, StringComparison.Ordinal))
                        .ToList();

                    _notifications.AddRange(toDisplay);

                    // Initialize active flags per sensor from loaded notifications
                    foreach (var activeNotification in toDisplay.Where(n => n.IsActive))
                    {
                        if (!_activePerSensor.TryGetValue(activeNotification.SensorId, out var flags))
                        {
                            flags = new Dictionary<SystemLevelStatusFlags, ActiveFlagNotification>();
                            _activePerSensor[activeNotification.SensorId] = flags;
                        }

                        // If several active notifications share a flag, the last one enumerated
                        // sets that flag's start time.
                        flags[activeNotification.Flag] = new ActiveFlagNotification(
                            activeNotification.Flag,
                            activeNotification.StartDateTime);
                    }

                    _logger.LogInformation(
                        "Loaded {Count} notifications for sensor {SensorId}, {Active} active",
                        _notifications.Count,
                        sensorId,
                        _notifications.Count(n => n.IsActive));
                }

                // Invoke outside lock
                NotificationsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Any failure leaves the earlier list in place and raises no change event.
                _logger.LogError(ex, "Failed to load notification history for sensor {SensorId}", sensorId);
            }
        }

        private void OnBroadcastReceived(object? sender, Broadcast broadcast)
        {
            // Only process flags for the current sensor
            var broadcastSensorId = broadcast.SensorId;
            // Broadcasts for any other sensor, or with no sensor ID, are dropped without being
            // stored.
            if (string.IsNullOrEmpty(broadcastSensorId) || broadcastSensorId != _mqttClientService.CurrentSensorId)
                return;

            lock (_lock)
            {
                // Get previously active flags for this sensor
                var previouslyActive = _activePerSensor.TryGetValue(broadcastSensorId, out var flags)
                    ? (IEnumerable<ActiveFlagNotification>)flags.Values
                    : Enumerable.Empty<ActiveFlagNotification>();

                var result = BroadcastFlagsHelper.ProcessFlags(
                    broadcast.SystemLevelStatusFlags,
                    broadcast.CurrentSensorDateTime,
                    previouslyActive);

                var changed = false;

                // Close flags that are no longer active
                foreach (var flag in result.ClosedFlags)
                {
                    // Find the active notification in our list and close it
                    var activeNotification = _notifications.FirstOrDefault(n =>
                        n.SensorId == broadcastSensorId &&
                        n.Flag == flag &&
                        n.IsActive);

                    if (activeNotification != null)
                    {
                        var index = _notifications.IndexOf(activeNotification);
                        if (index >= 0)
                        {
                            // The entry is replaced by a copy that ends at the broadcast's sensor
                            // time, rather than being modified in place.
                            _notifications[index] = new Notification
                            {
                                Id = activeNotification.Id,
                                SensorId = activeNotification.SensorId,
                                Flag = activeNotification.Flag,
                                StartDateTime = activeNotification.StartDateTime,
                                EndDateTime = broadcast.CurrentSensorDateTime
                            };
                            changed = true;
                            _logger.LogDebug("Closed notification for flag {Flag} on sensor {SensorId}", flag, broadcastSensorId);
                        }
                    }

                    // Remove from active tracking
                    if (_activePerSensor.TryGetValue(broadcastSensorId, out var activeFlags))
                    {
                        // The flag is removed from tracking even when no matching notification was
                        // found, which keeps the map in step with the helper's result.
                        activeFlags.Remove(flag);
                    }
                }

                // Add new flags as active notifications
                foreach (var flag in result.NewFlags)
                {
                    // Id stays 0 because this notification is created locally and was not returned
                    // by the API.
                    var notification = new Notification
                    {
                        Id = 0,
                        SensorId = broadcastSensorId,
                        Flag = flag,
                        StartDateTime = broadcast.CurrentSensorDateTime,
                        EndDateTime = null
                    };

                    // Inserted at the front so the newest notification comes first.
                    _notifications.Insert(0, notification);
                    changed = true;

                    // Track as active
                    if (!_activePerSensor.TryGetValue(broadcastSensorId, out var activeFlagsDict))
                    {
                        activeFlagsDict = new Dictionary<SystemLevelStatusFlags, ActiveFlagNotification>();
                        _activePerSensor[broadcastSensorId] = activeFlagsDict;
                    }
                    activeFlagsDict[flag] = new ActiveFlagNotification(flag, broadcast.CurrentSensorDateTime);

                    _logger.LogDebug("New notification for flag {Flag} on sensor {SensorId}", flag, broadcastSensorId);
                }

                if (changed)
                {
                    // Unlike the load path, this event is raised while the lock is held. A handler
                    // that reads CurrentNotifications on the same thread re-enters the lock, which
                    // Monitor allows.
                    NotificationsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
