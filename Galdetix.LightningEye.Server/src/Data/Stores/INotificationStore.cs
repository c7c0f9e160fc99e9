using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

/// <summary>
/// Store interface for managing notification flags in the database.
/// </summary>
public interface INotificationStore
{
  /// <summary>
  /// Gets currently active (unclosed) notifications, optionally filtered by sensor ID.
  /// </summary>
  /// <param name="sensorId">Optional sensor ID filter; if <c>null</c>, returns active notifications for all sensors.</param>
  /// <returns>List of active notifications matching the filter criteria.</returns>
  Task<List<Notification>> GetActiveNotificationsAsync(string sensorId = null);

  /// <summary>
  /// Gets all notifications (both active and closed) within the specified date range.
  /// </summary>
  /// <param name="from">Start of the date range filter; if <c>null</c>, no lower bound is applied.</param>
  /// <param name="to">End of the date range filter; if <c>null</c>, no upper bound is applied.</param>
  /// <returns>List of notifications with <see cref="Notification.CreatedAt"/> within the specified range.</returns>
  Task<List<Notification>> GetNotificationsByDateRangeAsync(DateTimeOffset? from, DateTimeOffset? to);

  /// <summary>
  /// Adds a new notification flag to the database.
  /// </summary>
  /// <param name="notification">The notification object to persist.</param>
  /// <returns>The ID of the newly created notification record.</returns>
  Task<long> AddNotificationAsync(Notification notification);

  /// <summary>
  /// Closes the specified notifications by clearing their flag state and setting their end timestamp.
  /// </summary>
  /// <param name="ids">The IDs of the notification records to close.</param>
  /// <param name="endDateTimeUtc">The UTC timestamp to mark as the end time of the notification period.</param>
  Task CloseNotificationsAsync(IEnumerable<long> ids, DateTime endDateTimeUtc);
}
