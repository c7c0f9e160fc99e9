using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Data.Stores;

/// <summary>
/// Store interface for persisting <see cref="SensorCommunication"/> records.
/// </summary>
public interface ISensorCommunicationStore
{
  /// <summary>
  /// Appends a single communication event to the database.
  /// </summary>
  Task AddCommunicationAsync(SensorCommunication communication, CancellationToken ct = default);

  /// <summary>
  /// Returns communication events ordered newest-first.
  /// </summary>
  /// <param name="from">Start of the range (inclusive). Null = no lower bound.</param>
  /// <param name="to">End of the range (inclusive). Null = no upper bound.</param>
  /// <param name="limit">Maximum number of records. Null = all records in the range.</param>
  /// <param name="ct">Cancellation token.</param>
  Task<IEnumerable<SensorCommunication>> GetCommunicationsAsync(
    DateTime? from = null,
    DateTime? to = null,
    int? limit = null,
    CancellationToken ct = default);
}
