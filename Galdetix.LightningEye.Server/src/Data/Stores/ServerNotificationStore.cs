/*
 * Reads and writes server notifications through the EF Core context, converting between entities
 * and shared models with ServerNotificationMapper.
 */
using Microsoft.EntityFrameworkCore;
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

public class ServerNotificationStore : IServerNotificationStore
{
	private readonly AppDbContext _dbContext;

	public ServerNotificationStore(AppDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	public async Task<int> GetUnreadCountAsync()
	{
		return await _dbContext.ServerNotifications
			.AsNoTracking()
			.CountAsync(n => !n.IsRead);
	}

	public async Task<List<ServerNotification>> GetByDateRangeAsync(DateTimeOffset? from, DateTimeOffset? to)
	{
		// A missing upper bound means now; UtcDateTime converts offsets, e.g. 12:00+02:00 becomes
		// 10:00 UTC.
		var toUtc = to?.UtcDateTime ?? DateTime.UtcNow;
		var fromUtc = from?.UtcDateTime;

		var query = _dbContext.ServerNotifications
			.AsNoTracking()
			.Where(n => n.CreatedAtUtc <= toUtc);

		// Without a lower bound, all rows up to toUtc are returned; both bounds are inclusive.
		if (fromUtc.HasValue)
		{
			query = query.Where(n => n.CreatedAtUtc >= fromUtc.Value);
		}

		var entities = await query.OrderByDescending(n => n.CreatedAtUtc).ToListAsync();

		return entities.Select(e => ServerNotificationMapper.ToModel(e)).ToList();
	}

	public async Task<long> AddAsync(ServerNotification notification)
	{
		var entity = ServerNotificationMapper.ToEntity(notification);

		_dbContext.ServerNotifications.Add(entity);
		await _dbContext.SaveChangesAsync();

		// The database-generated Id is filled in by SaveChangesAsync.
		return entity.Id;
	}

	public async Task MarkAsReadAsync(IEnumerable<long> ids)
	{
		// ExecuteUpdateAsync sends one UPDATE without loading rows, so no SaveChanges is needed;
		// duplicate ids collapse in the set.
		var idSet = ids.ToHashSet();

		await _dbContext.ServerNotifications
			.Where(n => idSet.Contains(n.Id))
			.ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true));
	}
}
