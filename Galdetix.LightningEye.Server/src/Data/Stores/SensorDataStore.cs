/*
 * Stores and reads sensor broadcasts, lightning flashes and per-sensor flash counters through one
 * EF Core context, mapping between database entities and the shared models with the mapper
 * classes. Reads use no-tracking queries filtered by sensor id and, where asked, by an inclusive
 * UTC time window, ordered by sensor time with creation time breaking ties. Broadcasts and flash
 * state are written through change tracking and SaveChangesAsync. Flash batches bypass EF and go
 * row by row through one reused SQLite command inside a transaction on a connection the method
 * opens and closes itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Server.Data.Mappers;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Server.Data.Stores
{
    public class SensorDataStore : ISensorDataStore
    {
        /// <summary>
        /// The single context every method uses; the flash insert holds its connection open only
        /// for the length of that call.
        /// </summary>
        private readonly AppDbContext _dbContext;

        public SensorDataStore(AppDbContext dbContext)
        {
            this._dbContext = dbContext;
        }

        #region Broadcasts

        /// <inheritdoc />
        public async Task<Broadcast?> GetLatestBroadcastBySensorIdAsync(string sensorId)
        {
            // Newest broadcast by sensor time, with the later-created row winning a tie; Include
            // loads its flashes so the mapper receives them, and the result is null when the
            // sensor has no broadcasts.
            var broadcastEntity = await this._dbContext.Broadcasts
                .AsNoTracking()
                .Where(b => b.SensorId == sensorId)
                .OrderByDescending(b => b.CurrentSensorDateTimeUtc)
                .ThenByDescending(b => b.CreatedAtUtc)
                .Include(b => b.Flashes)
                .FirstOrDefaultAsync();

            return broadcastEntity != null
                       ? BroadcastMapper.ToModel(broadcastEntity)
                       : null;
        }

        /// <inheritdoc />
        public async Task<long> AddBroadcastAsync(Broadcast broadcast)
        {
            // Rejected before mapping so the mapper and the context never see a null.
            if (broadcast is null) throw new ArgumentNullException(nameof(broadcast));

            var entity = BroadcastMapper.ToEntity(broadcast);

            this._dbContext.Broadcasts.Add(entity);
            await this._dbContext.SaveChangesAsync();

            return entity.Id; // EF assigns PK on insert
        }

        public async Task<IEnumerable<Broadcast>> GetBroadcastBySensorIdAndTimeRangeAsync(
            string sensorId,
            DateTimeOffset? from = null,
            DateTimeOffset? to = null,
            int? windowMinutes = null,
            bool flashDataOnly = true,
            bool includeFlashes = false)
        {
            // Normalize to UTC instants for a time-based window.
            DateTime? fromUtc = null;
            DateTime toUtc;

            // A window takes precedence and from is then ignored: windowMinutes = 30 with to =
            // 12:00 UTC gives 11:30 to 12:00, and with to omitted the window ends at the current
            // UTC time.
            if (windowMinutes.HasValue)
            {
                // Rolling window anchored at the end time (default: now UTC)
                toUtc = (to ?? DateTimeOffset.UtcNow).UtcDateTime;
                fromUtc = toUtc.AddMinutes(-windowMinutes.Value);
            }
            else
            {
                // Fall back to provided bounds. If 'to' is null, use now.
                toUtc = to?.UtcDateTime ?? DateTime.UtcNow;
                // Without a window or a from value there is no lower bound, so everything up to
                // toUtc is returned.
                if (from.HasValue)
                    fromUtc = from.Value.UtcDateTime;
            }

            // Base query
            var query = this._dbContext.Broadcasts
                .AsNoTracking()
                .Where(b => b.SensorId == sensorId);

            if (fromUtc.HasValue)
                query = query.Where(b => b.CurrentSensorDateTimeUtc >= fromUtc.Value);
            
            // The upper bound always applies and is inclusive, as is the lower bound.
            query = query.Where(b => b.CurrentSensorDateTimeUtc <= toUtc);

            // Optional filter: only broadcasts that have at least one flash.
            if (flashDataOnly)
                query = query.Where(b => b.Flashes.Any());

            // Order by the sensor’s notion of time first, then creation time as a tiebreaker
            query = query
                .OrderBy(b => b.CurrentSensorDateTimeUtc)
                .ThenBy(b => b.CreatedAtUtc);

            // Optionally include child flashes
            if (includeFlashes)
                query = query.Include(b => b.Flashes);

            // Project to the domain model
            var entities = await query
                .Select(e => BroadcastMapper.ToModel(e))
                .ToListAsync();

            // Rows come back oldest first; each broadcast's flashes are loaded only when
            // includeFlashes is true, while flashDataOnly filters on their existence either way.
            return entities;
        }
        #endregion

        #region Flashes

        /// <inheritdoc />
        public async Task<int> InsertIgnoreFlashesAsync(
            IEnumerable<FlashData> flashes,
            long? broadcastId = null,
            CancellationToken ct = default)
        {
            // A null sequence is treated as empty, and an empty batch returns 0 without touching
            // the connection.
            var list = flashes?.ToList() ?? new List<FlashData>();
            if (list.Count == 0) return 0;

            // Opening explicitly keeps one connection for the transaction and the raw command; the
            // finally block closes it whatever happens.
            await this._dbContext.Database.OpenConnectionAsync(ct);
            try
            {
                var conn = this._dbContext.Database.GetDbConnection();
                // If anything throws before CommitAsync, disposing this uncommitted transaction
                // rolls back the rows already inserted in the batch.
                await using var tx = await this._dbContext.Database.BeginTransactionAsync(ct);

                await using var cmd = conn.CreateCommand();
                // The raw command does not join EF's transaction by itself, so it is given the
                // underlying DbTransaction here.
                cmd.Transaction = tx.GetDbTransaction();

                cmd.CommandText =
                    @"
                            INSERT OR IGNORE INTO Flashes
                            (
                                SensorId, BroadcastId, DateTimeUtc, DistanceMeters,
                                DirectionDegrees, FlashFlags, Fingerprint, RawData
                            )
                            VALUES
                            (
                                $sensorId, $broadcastId, $dateTimeUtc, $distanceMeters,
                                $directionDegrees, $flashFlags, $fingerprint, $rawData
                            );
                            SELECT changes();";

                // Create params once and reuse
                var pSensorId = nc(cmd, "$sensorId", "");
                // The initial values are placeholders that each loop pass overwrites before
                // executing.
                var pBroadcastId = nc(cmd, "$broadcastId", DBNull.Value);
                var pDateTimeUtc = nc(cmd, "$dateTimeUtc", 0L);
                var pDistance = nc(cmd, "$distanceMeters", 0);
                var pDirection = nc(cmd, "$directionDegrees", 0);
                var pFlags = nc(cmd, "$flashFlags", 0);
                var pFingerprint = nc(cmd, "$fingerprint", "");
                var pRawData = nc(cmd, "$rawData", DBNull.Value);

                int inserted = 0;

                foreach (var flash in list)
                {
                    // Passing broadcastId lets one call attach every flash in the batch to the
                    // same broadcast.
                    var e = FlashMapper.ToEntity(flash, broadcastId);

                    // Assign values per row (no new parameter objects)
                    pSensorId.Value = e.SensorId;
                    // ADO.NET parameters need DBNull.Value rather than null to send SQL NULL.
                    pBroadcastId.Value = (object?)e.BroadcastId ?? DBNull.Value;
                    // The time is written as epoch milliseconds through the shared helper.
                    pDateTimeUtc.Value = e.DateTimeUtc.FromDateTimeUtcToEpochMs();
                    pDistance.Value = e.DistanceMeters;
                    pDirection.Value = e.DirectionDegrees;
                    pFlags.Value = e.FlashFlags;
                    pFingerprint.Value = e.Fingerprint;
                    pRawData.Value = (object?)e.RawData ?? DBNull.Value;

                    // With changes() in the same statement, this returns 1 if inserted, 0 if ignored
                    var res = await cmd.ExecuteScalarAsync(ct);
                    // SQLite returns integers as 64-bit values, so Convert is used rather than a
                    // cast; three flashes where the table rejects one add up to 2.
                    inserted += Convert.ToInt32(res);
                }

                // Committing only after the loop makes the batch all or nothing.
                await tx.CommitAsync(ct);
                return inserted;
            }
            finally
            {
                await this._dbContext.Database.CloseConnectionAsync();
            }
        }
        #endregion

        #region Sensor Flashes

        public async Task<FlashParams?> GetFlashStateAsync(string sensorId, CancellationToken ct = default)
        {
            // Read without tracking; the result is null when the sensor has no saved state.
            var entity = await this._dbContext.SensorFlashState
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.SensorId == sensorId, ct);

            if (entity == null)
                return null;

            return SensorFlashStateMapper.ToModel(entity);
        }

        public async Task UpsertFlashStateAsync(FlashParams flashState, CancellationToken ct = default)
        {
            // Tracked on purpose, so the field assignments below are detected and written by
            // SaveChangesAsync.
            var entity = await this._dbContext.SensorFlashState
                .FirstOrDefaultAsync(s => s.SensorId == flashState.SensorId, ct);

            if (entity == null)
            {
                // Insert new
                this._dbContext.SensorFlashState.Add(SensorFlashStateMapper.ToEntity(flashState));
            }
            else
            {
                // Update existing
                entity.LastFlashCount = flashState.CurrentFlashCount;
                // The model's current count and index are stored in the entity's Last fields.
                entity.LastIndex = flashState.CurrentFlashIndex;
            }

            await this._dbContext.SaveChangesAsync(ct);
        }

        #endregion

        /// <inheritdoc />
        public async Task<IEnumerable<FlashData>> GetFlashesBySensorIdAndTimeRangeAsync(
            string sensorId,
            DateTimeOffset? from = null,
            DateTimeOffset? to = null,
            int? windowMinutes = null)
        {
            // Normalize to UTC instants for time-based window.
            DateTime? fromUtc = null;
            DateTime toUtc;

            // Same window rules as the broadcast range query: windowMinutes wins over from, and a
            // missing to means now in UTC.
            if (windowMinutes.HasValue)
            {
                toUtc = (to ?? DateTimeOffset.UtcNow).UtcDateTime;
                fromUtc = toUtc.AddMinutes(-windowMinutes.Value);
            }
            else
            {
                toUtc = to?.UtcDateTime ?? DateTime.UtcNow;
                if (from.HasValue)
                    fromUtc = from.Value.UtcDateTime;
            }

            var query = this._dbContext.Flashes
                .AsNoTracking()
                .Where(b => b.SensorId == sensorId);

            if (fromUtc.HasValue)
                query = query.Where(b => b.DateTimeUtc >= fromUtc.Value);

            // Both bounds are inclusive, so a flash exactly at toUtc is returned.
            query = query.Where(b => b.DateTimeUtc <= toUtc);

            query = query
                .OrderBy(b => b.DateTimeUtc)
                .ThenBy(b => b.CreatedAtUtc);
            
            var entities = await query.ToListAsync();
            
            // Each flash is mapped to the shared model; the list is ordered oldest first.
            var result = await query
                .Select(e => FlashMapper.ToModel(e))
                .ToListAsync();
            
            return result;
        }

        /// <inheritdoc />
        public async Task<FlashData?> GetLastFlashBySensorIdAsync(string sensorId)
        {
            // Latest flash by its own time, with creation time breaking ties; null when the sensor
            // has none.
            var flashEntity = await this._dbContext.Flashes
                .AsNoTracking()
                .Where(f => f.SensorId == sensorId)
                .OrderByDescending(f => f.DateTimeUtc)
                .ThenByDescending(f => f.CreatedAtUtc)
                .FirstOrDefaultAsync();

            return flashEntity != null
                       ? FlashMapper.ToModel(flashEntity)
                       : null;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<(FlashData flash, string? rawData)>> GetFlashesWithBroadcastRawDataAsync(
            string sensorId,
            DateTimeOffset? from,
            DateTimeOffset? to)
        {
            var fromUtc = from?.UtcDateTime;
            // Unlike the other range queries there is no window option; a missing to means the
            // current UTC time and a missing from means no lower bound.
            var toUtc = to?.UtcDateTime ?? DateTime.UtcNow;

            // Include loads each flash's parent broadcast so its RawData is available after the
            // query.
            var query = this._dbContext.Flashes
                .AsNoTracking()
                .Include(f => f.Broadcast) // Load broadcast for rawData
                .Where(f => f.SensorId == sensorId)
                .Where(f => f.DateTimeUtc <= toUtc);

            if (fromUtc.HasValue)
                query = query.Where(f => f.DateTimeUtc >= fromUtc.Value);

            // Order by flash time for consistent export
            query = query
                .OrderBy(f => f.DateTimeUtc)
                .ThenBy(f => f.CreatedAtUtc);

            // The query runs here; the tuple mapping below works on the loaded list in memory.
            var entities = await query.ToListAsync();

            // Map to (flash, broadcastRawData) tuples
            return entities.Select(e => (
                                           flash: FlashMapper.ToModel(e),
                                           rawData: e.Broadcast?.RawData
                                       ));
        }

        // Helper to create a named parameter with an initial value on a command
        // (we keep names so we can reuse them)
        internal static DbParameter nc(DbCommand cmd, string name, object value)
        {
            // The parameter is added to the command and also returned, so setting its Value later
            // changes what the next execution of that command sends.
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            cmd.Parameters.Add(p);
            
            return p;
        }
    }
}
