using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galdetix.LightningEye.Server.Data;

#nullable disable

namespace Galdetix.LightningEye.Server.Migrations;

[DbContext(typeof(AppDbContext))]
internal class AppDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder.HasAnnotation("ProductVersion", "9.0.8");

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.BroadcastEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<ushort>("ActiveFlags")
                    .HasColumnType("INTEGER");

                b.Property<int>("AlertLevel")
                    .HasColumnType("INTEGER");

                b.Property<long>("CreatedAtUtc")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)");

                b.Property<long>("CurrentSensorDateTimeUtc")
                    .HasColumnType("INTEGER");

                b.Property<int>("EFieldData")
                    .HasColumnType("INTEGER");

                b.Property<int>("FlashCount")
                    .HasColumnType("INTEGER");

                b.Property<int>("FlashIndex")
                    .HasColumnType("INTEGER");

                b.Property<string>("RawData")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<byte>("RelayStatusFlags")
                    .HasColumnType("INTEGER");

                b.Property<string>("SensorId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<ushort>("SystemLevelStatusFlags")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("SensorId");

                b.HasIndex("SensorId", "CurrentSensorDateTimeUtc");

                b.ToTable("Broadcasts");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.FlashEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<long?>("BroadcastId")
                    .HasColumnType("INTEGER");

                b.Property<long>("CreatedAtUtc")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)");

                b.Property<long>("DateTimeUtc")
                    .HasColumnType("INTEGER");

                b.Property<int>("DirectionDegrees")
                    .HasColumnType("INTEGER");

                b.Property<int>("DistanceMeters")
                    .HasColumnType("INTEGER");

                b.Property<string>("Fingerprint")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("FlashFlags")
                    .IsRequired()
                    .HasColumnType("INTEGER");

                b.Property<string>("RawData")
                    .HasColumnType("TEXT");

                b.Property<string>("SensorId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("BroadcastId");

                b.HasIndex("Fingerprint")
                    .IsUnique();

                b.HasIndex("SensorId", "DateTimeUtc");

                b.ToTable("Flashes");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.NotificationEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<long?>("EndDateTimeUtc")
                    .HasColumnType("INTEGER");

                b.Property<ushort>("Flag")
                    .HasColumnType("INTEGER");

                b.Property<string>("SensorId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("StartDateTimeUtc")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("EndDateTimeUtc");

                b.HasIndex("SensorId");

                b.HasIndex("SensorId", "EndDateTimeUtc");

                b.ToTable("Notifications");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.SensorCommunicationEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<int>("Direction")
                    .HasColumnType("INTEGER");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("TimestampUtc")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)");

                b.HasKey("Id");

                b.HasIndex("TimestampUtc");

                b.ToTable("SensorCommunications");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.SensorFlashStateEntity", b =>
            {
                b.Property<string>("SensorId")
                    .HasColumnType("TEXT");

                b.Property<int>("LastFlashCount")
                    .HasColumnType("INTEGER");

                b.Property<int>("LastIndex")
                    .HasColumnType("INTEGER");

                b.Property<long>("UpdatedAtUtc")
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("INTEGER")
                    .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)");

                b.HasKey("SensorId");

                b.ToTable("SensorFlashState");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.ServerNotificationEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Component")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAtUtc")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)");

                b.Property<int?>("CurrentStatus")
                    .HasColumnType("INTEGER");

                b.Property<string>("Details")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsRead")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(false);

                b.Property<int?>("PreviousStatus")
                    .HasColumnType("INTEGER");

                b.Property<int>("Type")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("CreatedAtUtc");

                b.HasIndex("IsRead");

                b.ToTable("ServerNotifications");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.FlashEntity", b =>
            {
                b.HasOne("Galdetix.LightningEye.Server.Data.Entities.BroadcastEntity", "Broadcast")
                    .WithMany("Flashes")
                    .HasForeignKey("BroadcastId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.Navigation("Broadcast");
            });

        modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.BroadcastEntity", b =>
            {
                b.Navigation("Flashes");
            });
#pragma warning restore 612, 618
    }
}
