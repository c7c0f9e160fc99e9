using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Manages server-generated operational notifications (stored in DB).
/// Distinct from lightning <c>Notification</c> flags which are managed by <see cref="INotificationService"/>.
/// </summary>
public interface IServerNotificationService
{
  /// <summary>
  /// Returns the count of unread server notifications matching the configured criteria.
  /// </summary>
  Task<int> GetUnreadCountAsync();

  /// <summary>
  /// Gets server notifications by date range and marks them as read in a single operation.
  /// </summary>
  /// <param name="from">Start boundary. Auto-adjusted forward to the MaxNotificationDaysToSend cutoff if earlier.</param>
  /// <param name="to">End boundary. Null means no upper limit.</param>
  Task<List<ServerNotification>> GetByDateRangeAndMarkAsReadAsync(DateTimeOffset? from, DateTimeOffset? to);
}
