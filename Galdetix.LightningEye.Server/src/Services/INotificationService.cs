using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Manages lightning notification flags — loads from DB on startup, evaluates each broadcast against
/// user-configured rules (proximity + lead-time or immediate trigger), and maintains in-memory state.
/// </summary>
public interface INotificationService
{
  /// <summary>
  /// Loads active flag states from the database into memory.
  /// Must be called once before processing the first broadcast.
  /// </summary>
  Task InitializeAsync();

  /// <summary>
  /// Evaluates a broadcast against all user notification rules.
  /// Creates a single DB record when all rule conditions are first met for a sensor.
  /// Updates flag_on duration when broadcast is within the set range.
  /// Closes the active flag when conditions are no longer met or break time has elapsed.
  /// If set distance is 0, triggers immediately when any lightning is detected (ignores lead_time_min).
  /// </summary>
  /// <param name="broadcast">The unique Broadcast object parsed from the incoming MQTT packet.</param>
  Task ProcessBroadcastAsync(Broadcast broadcast);

  /// <summary>
  /// Returns the currently active notifications for a sensor from memory — no database call.
  /// Used by <see cref="Mqtt.Handlers.FlashMessageHandler"/> to build enriched FLASH broadcast packets.
  /// </summary>
  /// <param name="sensorId">The sensor ID to filter notifications by.</param>
  /// <returns>List of currently active notifications for the specified sensor.</returns>
  IReadOnlyList<ActiveFlagNotification> GetActiveNotifications(string sensorId);
}
