/*
 * Mirrors in memory, per sensor, the status flags that currently have an open notification in the
 * store. InitializeAsync loads them once; ProcessBroadcastAsync compares a broadcast's flags with
 * that set through BroadcastFlagsHelper.ProcessFlags, closes rows for flags that ended and adds
 * rows for new ones, updating the map after each store call. Each store use resolves
 * INotificationStore from a fresh scope.
 */
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System.Collections.Concurrent;

namespace Galdetix.LightningEye.Server.Services;

public class NotificationService : INotificationService {
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly ILogger<NotificationService> _logger;
	/// <summary>
	/// Set only after the load completes, so a failed load is retried on the next call.
	/// </summary>
	private bool _initialized;

	// SensorId -> (SystemFlag -> (NotificationIdInDb, ActiveFlagNotificationInMemory))
	private readonly ConcurrentDictionary<string, Dictionary<SystemLevelStatusFlags, (long DbId, ActiveFlagNotification Notification)>> _activeFlags = new();

	public NotificationService(IServiceScopeFactory scopeFactory, ILogger<NotificationService> logger) {
		_scopeFactory = scopeFactory;
		_logger = logger;
	}

	public async Task InitializeAsync() {
		if (_initialized) {
			return;
		}

		using var scope = _scopeFactory.CreateScope();
		var       store = scope.ServiceProvider.GetRequiredService<INotificationStore>();

		var active = await store.GetActiveNotificationsAsync();
		foreach (var notification in active) {
			// If the store returns two open rows for the same sensor and flag, the later one
			// overwrites the earlier.
			var map = _activeFlags.GetOrAdd(notification.SensorId, _ => new Dictionary<SystemLevelStatusFlags, (long, ActiveFlagNotification)>());
			map[notification.Flag] = (notification.Id, new ActiveFlagNotification(notification.Flag, notification.StartDateTime));
		}

		_logger.LogInformation("NotificationService initialized with {Count} active notifications", active.Count);

		_initialized = true;
	}

	public async Task ProcessBroadcastAsync(Broadcast broadcast) {
		await InitializeAsync();

		// For an unknown sensor flags stays null and an empty active list is compared.
		_activeFlags.TryGetValue(broadcast.SensorId, out var flags);
		var activeList = flags?.Values.Select(x => x.Notification) ?? [];
		var result     = BroadcastFlagsHelper.ProcessFlags(broadcast.SystemLevelStatusFlags, broadcast.CurrentSensorDateTime, activeList);

		// With no change, no scope or store is created.
		if (result.NewFlags.Count == 0 && result.ClosedFlags.Count == 0) {
			return;
		}

		using var scope = _scopeFactory.CreateScope();
		var       store = scope.ServiceProvider.GetRequiredService<INotificationStore>();

		// Close old notifications
		if (result.ClosedFlags.Count > 0 && flags != null) {
			// Only closed flags present in the map yield ids. The closing time is server UTC,
			// while start times come from the sensor clock.
			var idsToClose = result.ClosedFlags
			                       .Where(flags.ContainsKey)
			                       .Select(f => flags[f].DbId)
			                       .ToList();

			if (idsToClose.Count > 0) {
				await store.CloseNotificationsAsync(idsToClose, DateTime.UtcNow);
				_logger.LogInformation("Closed {Count} notifications for sensor {SensorId}: {Flags}",
					idsToClose.Count, broadcast.SensorId, string.Join(", ", result.ClosedFlags));
			}

			// Every closed flag is removed, including any that had no stored id.
			lock (flags) {
				foreach (var flag in result.ClosedFlags) {
					flags.Remove(flag);
				}
			}
		}

		// Create new notifications
		if (result.NewFlags.Count > 0) {
			// The map is created on the first new flag of a sensor that had none.
			flags ??= _activeFlags.GetOrAdd(broadcast.SensorId, _ => new Dictionary<SystemLevelStatusFlags, (long, ActiveFlagNotification)>());
			foreach (var flag in result.NewFlags) {
				var notification = new Notification {
				                                     SensorId = broadcast.SensorId,
				                                     Flag = flag,
				                                     StartDateTime = broadcast.CurrentSensorDateTime
				                                     };
				// Each flag is inserted separately, and its id is kept so that the later close can
				// target that row.
				var newId = await store.AddNotificationAsync(notification);
				lock (flags) {
					flags[flag] = (newId, new ActiveFlagNotification(flag, broadcast.CurrentSensorDateTime));
				}
			}

			_logger.LogInformation("Created {Count} notifications for sensor {SensorId}: {Flags}",
				result.NewFlags.Count, broadcast.SensorId, string.Join(", ", result.NewFlags));
		}
	}

	/// <summary>
	/// Returns a copied list taken under the map's lock; an unknown sensor yields an empty list.
	/// </summary>
	public IReadOnlyList<ActiveFlagNotification> GetActiveNotifications(string sensorId) {
		if (!_activeFlags.TryGetValue(sensorId, out var flags)) {
			return [];
		}

		lock (flags) {
			return flags.Values.Select(x => x.Notification).ToList();
		}
	}
}
