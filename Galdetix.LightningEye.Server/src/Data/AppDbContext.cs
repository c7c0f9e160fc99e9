/*
 * Maps six entity types onto SQLite tables for the server's sensor data: broadcasts with their
 * flashes, per-sensor flash counters, sensor message logs, sensor notifications and server
 * notifications. One shared converter turns every non-null DateTime into a long of epoch
 * milliseconds stored in an INTEGER column, so time comparisons and ordering happen on plain
 * integers in SQL. Several timestamps are filled by SQLite itself through a default expression,
 * and EF reads the generated value back after an insert.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Galdetix.LightningEye.Server.Data.Entities;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Data;

/// <summary>
/// Options such as the provider and connection string come in through the primary constructor, so
/// the context is set up wherever it is registered, not here.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options)
    : DbContext(options)
{
    /// <summary>
    /// Each set goes through Set&lt;T&gt;() on every access, so each property always returns the
    /// set for the entity type configured below.
    /// </summary>
    public DbSet<BroadcastEntity> Broadcasts => Set<BroadcastEntity>();
    public DbSet<FlashEntity> Flashes => Set<FlashEntity>();
    public DbSet<SensorFlashStateEntity> SensorFlashState => Set<SensorFlashStateEntity>();
    public DbSet<SensorCommunicationEntity> SensorCommunications => Set<SensorCommunicationEntity>();
    public DbSet<NotificationEntity> Notifications => Set<NotificationEntity>();
    public DbSet<ServerNotificationEntity> ServerNotifications => Set<ServerNotificationEntity>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        // SQLite lacks native DateTime converter
        var utcDateTimeToEpochMs = new ValueConverter<DateTime, long>(
            v => v.FromDateTimeUtcToEpochMs(),
            v => v.FromEpochMsToDateTimeUtc()
        );

        // --- BroadcastEntity ---
        builder.Entity<BroadcastEntity>(entity =>
        {
            entity.ToTable("Broadcasts");

            entity.HasKey(e => e.Id);

            // Column overrides
            entity.Property(e => e.SensorId).IsRequired();
            entity.Property(e => e.RawData).IsRequired();

            // Stored as an INTEGER of epoch milliseconds through the shared converter, so the
            // composite index with SensorId below sorts and ranges on whole numbers.
            entity.Property(e => e.CurrentSensorDateTimeUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasColumnType("INTEGER");

            // The default takes SQLite's current Unix seconds and scales them to milliseconds, so
            // a database-filled value never has a sub-second part: at 1,700,000,000 seconds the
            // column gets 1,700,000,000,000. EF leaves the column out of the INSERT when the
            // property still holds the CLR default, and then reads the value back.
            entity.Property(e => e.CreatedAtUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                .ValueGeneratedOnAdd();

            // Stored as its numeric value, so changing the numbers behind existing values would
            // change what rows already saved mean.
            entity.Property(e => e.AlertLevel)
                .HasConversion<int>()
                .HasColumnType("INTEGER");

            // The flag sets are stored as ushort or byte numbers, so any set value must fit that
            // width.
            entity.Property(e => e.ActiveFlags)
                .HasConversion<ushort>()
                .HasColumnType("INTEGER");

            entity.Property(e => e.SystemLevelStatusFlags)
                .HasConversion<ushort>()
                .HasColumnType("INTEGER");

            entity.Property(e => e.RelayStatusFlags)
                .HasConversion<byte>()
                .HasColumnType("INTEGER");

            entity.Property(e => e.EFieldData).IsRequired();

            entity.Property(e => e.FlashCount).HasColumnType("INTEGER");
            entity.Property(e => e.FlashIndex).HasColumnType("INTEGER");

            // Relationship to flashes
            entity.HasMany(e => e.Flashes)
                .WithOne(f => f.Broadcast)
                .HasForeignKey(f => f.BroadcastId)
                .OnDelete(DeleteBehavior.SetNull);

            // The single-column index and the composite one both lead with SensorId; the composite
            // one also serves queries that filter a sensor's broadcasts by time range or sort them
            // by time.
            entity.HasIndex(e => new { e.SensorId });
            entity.HasIndex(e => new { e.SensorId, e.CurrentSensorDateTimeUtc });
        });

        // --- FlashEntity ---
        builder.Entity<FlashEntity>(entity =>
        {
            entity.ToTable("Flashes");

            entity.HasKey(f => f.Id);

            entity.Property(f => f.SensorId)
                .HasColumnType("TEXT")
                .IsRequired();

            entity.Property(f => f.DateTimeUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasColumnType("INTEGER")
                .IsRequired();

            entity.Property(f => f.DistanceMeters).HasColumnType("INTEGER");

            entity.Property(f => f.DirectionDegrees).HasColumnType("INTEGER");

            entity.Property(f => f.FlashFlags)
                .HasColumnType("INTEGER");

            entity.Property(f => f.Fingerprint)
                .HasColumnType("TEXT")
                .IsRequired();

            entity.Property(e => e.CreatedAtUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                .ValueGeneratedOnAdd();

            // Relationship to broadcast
            entity.HasOne(f => f.Broadcast)
                .WithMany(b => b.Flashes)
                .HasForeignKey(f => f.BroadcastId)
                .OnDelete(DeleteBehavior.SetNull);

            // Unique, so saving a second flash with a fingerprint already in the table fails with
            // a DbUpdateException instead of adding a duplicate row.
            entity.HasIndex(f => f.Fingerprint)
                .IsUnique();
            entity.HasIndex(f => new { f.SensorId, f.DateTimeUtc });
            // The relationship is set up from both sides with the same foreign key and SetNull, so
            // deleting a broadcast keeps its flashes and clears their BroadcastId; this index
            // speeds up those updates and lookups by broadcast.
            entity.HasIndex(f => f.BroadcastId);
        });

        // --- SensorFlashState ---
        builder.Entity<SensorFlashStateEntity>(entity =>
        {
            entity.ToTable("SensorFlashState");

            // SensorId is the key, so the table holds at most one counter row per sensor.
            entity.HasKey(s => s.SensorId);

            entity.Property(s => s.SensorId)
                .HasColumnType("TEXT")
                .IsRequired();

            entity.Property(s => s.LastFlashCount)
                .HasColumnType("INTEGER");

            entity.Property(s => s.LastIndex)
                .HasColumnType("INTEGER");

            // Marked as generated on add and on update, so EF never writes this column and reads
            // it back after it saves.
            entity.Property(s => s.UpdatedAtUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                .ValueGeneratedOnAddOrUpdate();
        });

        // --- SensorCommunication ---
        builder.Entity<SensorCommunicationEntity>(entity =>
        {
            entity.ToTable("SensorCommunications");

            entity.HasKey(e => e.Id);

            entity.Property(e => e.TimestampUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasColumnType("INTEGER")
                .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                .ValueGeneratedOnAdd();

            entity.Property(e => e.Direction)
                .HasConversion<int>()
                .HasColumnType("INTEGER")
                .IsRequired();

            entity.Property(e => e.Message)
                .HasColumnType("TEXT")
                .IsRequired();

            entity.HasIndex(e => e.TimestampUtc);
        });

        // --- NotificationEntity ---
        builder.Entity<NotificationEntity>(entity =>
        {
            entity.ToTable("Notifications");

            entity.HasKey(e => e.Id);

            entity.Property(e => e.SensorId)
                .HasColumnType("TEXT")
                .IsRequired();

            entity.Property(e => e.Flag)
                .HasConversion<ushort>()
                .HasColumnType("INTEGER")
                .IsRequired();

            entity.Property(e => e.StartDateTimeUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasColumnType("INTEGER")
                .IsRequired();

            // The converter covers DateTime? here because the shared converter only takes
            // DateTime; null stays a NULL column and a value becomes epoch milliseconds.
            entity.Property(e => e.EndDateTimeUtc)
                .HasConversion(v => v.HasValue ? v.Value.FromDateTimeUtcToEpochMs() : default(long?),
                    v => v.HasValue ? v.Value.FromEpochMsToDateTimeUtc() : null)
                .HasColumnType("INTEGER");

            entity.HasIndex(e => e.SensorId);
            entity.HasIndex(e => e.EndDateTimeUtc);
            // Lets a query filter by sensor and end time in one index lookup.
            entity.HasIndex(e => new { e.SensorId, e.EndDateTimeUtc });
        });

        // --- ServerNotificationEntity ---
        builder.Entity<ServerNotificationEntity>(entity =>
        {
            entity.ToTable("ServerNotifications");

            entity.HasKey(e => e.Id);

            entity.Property(e => e.Type)
                .HasConversion<int>()
                .HasColumnType("INTEGER")
                .IsRequired();

            // SQLite does not enforce declared text lengths itself, so the limit of 50 sits in the
            // model's metadata only.
            entity.Property(e => e.Component)
                .HasColumnType("TEXT")
                .HasMaxLength(50)
                .IsRequired();

            entity.Property(e => e.PreviousStatus)
                .HasColumnType("INTEGER");

            entity.Property(e => e.CurrentStatus)
                .HasColumnType("INTEGER");

            entity.Property(e => e.Details)
                .HasColumnType("TEXT");

            entity.Property(e => e.CreatedAtUtc)
                .HasConversion(utcDateTimeToEpochMs)
                .HasColumnType("INTEGER")
                .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                .ValueGeneratedOnAdd();

            // SQLite has no boolean type, so the flag is stored as 0 or 1, and a row inserted
            // without the column gets 0.
            entity.Property(e => e.IsRead)
                .HasColumnType("INTEGER")
                .HasDefaultValue(false);

            entity.HasIndex(e => e.CreatedAtUtc);
            entity.HasIndex(e => e.IsRead);
        });
    }
}
