using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

/// <summary>
/// Store interface for managing server notifications.
/// </summary>
public interface IServerNotificationStore
{
  /// <summary>
  /// Returns the number of unread server notifications.
  /// Always respects MaxNotificationDaysToSend: notifications older than that cutoff are excluded regardless of read status.
  /// </summary>
  Task<int> GetUnreadCountAsync();

  /// <summary>
  /// Gets server notifications filtered by a date range, ordered newest first.
  /// Always respects MaxNotificationDaysToSend as the minimum start boundary.
  /// </summary>
  /// <param name="from">Start boundary. Auto-adjusted forward to the MaxNotificationDaysToSend cutoff if earlier.</param>
  /// <param name="to">End boundary. Null means no upper limit.</param>
  Task<List<ServerNotification>> GetByDateRangeAsync(DateTimeOffset? from, DateTimeOffset? to);

  /// <summary>
  /// Inserts the notification into the database.
  /// </summary>
  /// <param name="notification">The notification to insert.</param>
  /// <returns>The database-assigned notification ID.</returns>
  Task<long> AddAsync(ServerNotification notification);

  /// <summary>
  /// Marks the specified notifications as read.
  /// </summary>
  /// <param name="ids">IDs of the notifications to mark as read.</param>
  Task MarkAsReadAsync(IEnumerable<long> ids);
}
