using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Stores;

/// <summary>
/// Store interface for sensor data access and persistence.
/// </summary>
public interface ISensorDataStore
{
  #region Broadcasts

  /// <summary>
  /// Retrieves the latest (most recent) broadcast for a specified sensor.
  /// </summary>
  /// <param name="sensorId">The sensor ID to query.</param>
  /// <returns>The latest Broadcast record or null if no records exist.</returns>
  Task<Broadcast> GetLatestBroadcastBySensorIdAsync(string sensorId);

  /// <summary>
  /// Adds a broadcast record to the database, primarily used for archiving STATUS broadcasts and notification handling.
  /// </summary>
  /// <param name="broadcast">The broadcast object to add.</param>
  /// <returns>The unique identifier of the newly added broadcast record.</returns>
  Task<long> AddBroadcastAsync(Broadcast broadcast);

  /// <summary>
  /// Retrieves broadcasts for a specified sensor within a time range and optional window.
  /// </summary>
  /// <param name="sensorId">The sensor ID to query.</param>
  /// <param name="from">Start of time range (optional).</param>
  /// <param name="to">End of time range (optional).</param>
  /// <param name="windowMinutes">Optional window in minutes; if provided, range is [to-window, to].</param>
  /// <param name="flashDataOnly">When true, only records with at least one matching flash.</param>
  /// <param name="includeFlashes">When true, load all flashes for each record.</param>
  /// <returns>Matching broadcasts.</returns>
  Task<IEnumerable<Broadcast>> GetBroadcastBySensorIdAndTimeRangeAsync(
    string sensorId,
    DateTimeOffset? from = null,
    DateTimeOffset? to = null,
    int? windowMinutes = null,
    bool flashDataOnly = true,
    bool includeFlashes = false);

  #endregion

  #region Flashes

  /// <summary>
  /// Inserts a collection of flash data records into the database, ignoring duplicates.
  /// </summary>
  /// <param name="flashes">The flash data records to insert.</param>
  /// <param name="broadcastId">The ID of the broadcast associated with these flashes.</param>
  /// <param name="ct">Cancellation token.</param>
  Task<int> InsertIgnoreFlashesAsync(IEnumerable<FlashData> flashes, long? broadcastId = null, CancellationToken ct = default);

  /// <summary>
  /// Retrieves the current flash state for a specified sensor.
  /// </summary>
  /// <param name="sensorId">The sensor ID to query.</param>
  /// <param name="ct">Cancellation token.</param>
  Task<FlashParams> GetFlashStateAsync(string sensorId, CancellationToken ct = default);

  /// <summary>
  /// Upserts the flash state for a specified sensor. If a record for the sensor exists, it is updated; otherwise, a new record is inserted.
  /// </summary>
  /// <param name="flashState">The flash state object to upsert.</param>
  /// <param name="ct">Cancellation token.</param>
  Task UpsertFlashStateAsync(FlashParams flashState, CancellationToken ct = default);

  /// <summary>
  /// Retrieves flashes for a specified sensor within a time range and optional window.
  /// </summary>
  /// <param name="sensorId">The sensor ID to query.</param>
  /// <param name="from">Start of time range (optional).</param>
  /// <param name="to">End of time range (optional).</param>
  /// <param name="windowMinutes">Optional window in minutes; if provided, range is [to-window, to].</param>
  Task<IEnumerable<FlashData>> GetFlashesBySensorIdAndTimeRangeAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null);

  /// <summary>
  /// Retrieves the most recent flash event for the specified sensor.
  /// </summary>
  /// <param name="sensorId">The sensor ID to query.</param>
  /// <returns>The latest FlashData record or null if no records exist.</returns>
  Task<FlashData> GetLastFlashBySensorIdAsync(string sensorId);

  /// <summary>
  /// Retrieves flashes for a specified sensor within a time range along with their associated broadcast raw data strings.
  /// </summary>
  /// <param name="sensorId">The sensor ID to query.</param>
  /// <param name="from">Start of time range (optional).</param>
  /// <param name="to">End of time range (optional).</param>
  /// <returns>Enumerable of Flash Data and Raw Data strings</returns>
  Task<IEnumerable<(FlashData flash, string rawData)>> GetFlashesWithBroadcastRawDataAsync(
    string sensorId,
    DateTimeOffset? from,
    DateTimeOffset? to);

  #endregion
}
