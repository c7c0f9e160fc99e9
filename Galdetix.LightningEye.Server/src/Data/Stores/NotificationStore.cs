using Microsoft.EntityFrameworkCore;
using Galdetix.LightningEye.Server.Data.Mappers;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

public class NotificationStore : INotificationStore
{
  private readonly AppDbContext _dbContext;

  public NotificationStore(AppDbContext dbContext)
  {
    _dbContext = dbContext;
  }

  public async Task<List<Notification>> GetActiveNotificationsAsync(string? sensorId = null)
  {
    // Open notifications are those with no end time. Read-only, so results are not change-tracked.
    var query = _dbContext.Notifications.AsNoTracking().Where(n => n.EndDateTimeUtc == null);

    // Filter by sensor ID if provided
    if (!string.IsNullOrEmpty(sensorId))
    {
      query = query.Where(n => n.SensorId == sensorId);
    }

    var entities = await query.ToListAsync();

    // Mapping happens after materialization, in memory.
    return entities.Select(e => e.ToModel()).ToList();
  }

  public async Task<List<Notification>> GetNotificationsByDateRangeAsync(DateTimeOffset? from,
    DateTimeOffset? to)
  {
    // Default to current UTC time if 'to' is null
    var toUtc = to?.UtcDateTime ?? DateTime.UtcNow;

    // No lower bound if 'from' is not provided
    var fromUtc = from?.UtcDateTime;

    // Query notifications whose StartDateTimeUtc or EndDateTimeUtc fall within the range
    var entities = await _dbContext.Notifications
      .AsNoTracking()
      .Where(n =>
        (n.StartDateTimeUtc <= toUtc && (fromUtc == null || n.StartDateTimeUtc >= fromUtc)) ||
        (n.EndDateTimeUtc != null && n.EndDateTimeUtc <= toUtc && (fromUtc == null || n.EndDateTimeUtc >= fromUtc))
      )
      .OrderByDescending(n => n.StartDateTimeUtc)
      .ToListAsync();

    return entities.Select(e => e.ToModel()).ToList();
  }

  /// <summary>
  /// Persists the notification to the underlying data store
  /// </summary>
  public async Task<long> AddNotificationAsync(Notification notification)
  {
    var entity = notification.ToEntity();
    _dbContext.Notifications.Add(entity);
    await _dbContext.SaveChangesAsync();

    // Id is populated by SaveChangesAsync, so it is read only after saving.
    return entity.Id;
  }

  /// <summary>
  /// Updates the notification in the underlying data store
  /// </summary>
  public async Task CloseNotificationsAsync(
    IEnumerable<long> ids,
    DateTime endDateTimeUtc)
  {
    // Runs as a single UPDATE directly in the database without loading entities, so tracked
    // instances in this context keep their old end time. Ids with no matching row are skipped; an
    // empty list updates nothing.
    await _dbContext.Notifications
      .Where(x => ids.Contains(x.Id))
      .ExecuteUpdateAsync(n => n.SetProperty(p => p.EndDateTimeUtc, endDateTimeUtc));
  }
}
