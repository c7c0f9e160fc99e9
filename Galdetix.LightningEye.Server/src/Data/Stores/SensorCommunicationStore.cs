/*
 * Saves sensor communication records to the database and reads them back newest first, optionally
 * bounded by time and capped in count. Each add saves at once, and reads are untracked.
 */
using Microsoft.EntityFrameworkCore;
using Galdetix.LightningEye.Server.Data.Mappers;
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

public class SensorCommunicationStore : ISensorCommunicationStore
{
  private readonly AppDbContext _dbContext;

  public SensorCommunicationStore(AppDbContext dbContext)
  {
    _dbContext = dbContext;
  }

  public async Task AddCommunicationAsync(SensorCommunication communication, CancellationToken ct = default)
  {
    var entity = communication.ToEntity();
    _dbContext.SensorCommunications.Add(entity);
    await _dbContext.SaveChangesAsync(ct);
  }

  public async Task<IEnumerable<SensorCommunication>> GetCommunicationsAsync(DateTime? from = null, DateTime? to = null,
    int? limit = null, CancellationToken ct = default)
  {
    var query = _dbContext.SensorCommunications.AsNoTracking();

    // Both bounds are inclusive and either may be left out.
    if (from.HasValue)
      query = query.Where(c => c.TimestampUtc >= from.Value);
    if (to.HasValue)
      query = query.Where(c => c.TimestampUtc <= to.Value);

    // Sorting before Take makes the limit keep the newest entries, so a limit of 10 returns the
    // ten latest in range.
    query = query.OrderByDescending(c => c.TimestampUtc);

    if (limit.HasValue)
      query = query.Take(limit.Value);

    return await query.Select(e => e.ToModel()).ToListAsync(ct);
  }
}
