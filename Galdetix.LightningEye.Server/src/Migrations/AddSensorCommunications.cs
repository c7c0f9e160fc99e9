/*
 * Creates the SensorCommunications table, which holds rows of a text message with a direction code
 * and a millisecond timestamp, along with an index on that timestamp; both are dropped on
 * rollback. The migration ID sorts before AddRawDataToFlashes, so the snapshot in BuildTargetModel
 * still shows Flashes without a RawData column. Broadcasts, Flashes and SensorFlashState appear in
 * the snapshot unchanged, because Up touches only the new table. The target model must agree with
 * what Up creates: the same columns, key and index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galdetix.LightningEye.Server.Data;

#nullable disable

namespace Galdetix.LightningEye.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260219191038_AddSensorCommunications")]
    public class AddSensorCommunications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id uses SQLite AUTOINCREMENT, so ids only grow and the id of a deleted row is never
            // handed out again. TimestampUtc defaults on the database side to whole seconds since
            // the Unix epoch times 1000, so 1700000000 becomes 1700000000000. Message is NOT NULL,
            // so every row must carry a text value.
            migrationBuilder.CreateTable(
                name: "SensorCommunications",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TimestampUtc = table.Column<long>(type: "INTEGER", nullable: false, defaultValueSql: "(CAST(strftime('%s','now') AS INTEGER) * 1000)"),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorCommunications", x => x.Id);
                });

            // Indexing TimestampUtc lets queries that filter or sort rows by time avoid a full
            // table scan. The name follows the IX_<table>_<column> pattern that the snapshot's
            // HasIndex("TimestampUtc") maps to.
            migrationBuilder.CreateIndex(
                name: "IX_SensorCommunications_TimestampUtc",
                table: "SensorCommunications",
                column: "TimestampUtc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and every stored message, so no
            // communication data survives a rollback.
            migrationBuilder.DropTable(
                name: "SensorCommunications");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Describes the full model as it stands after Up, tied to AppDbContext and this
            // migration by the class attributes; it must match the schema Up leaves behind.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.8");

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
                        .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                        .HasColumnType("INTEGER");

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

                    // The composite index serves queries for one sensor's broadcasts by sensor
                    // time, while the single-column SensorId index covers plain per-sensor
                    // lookups.
                    b.HasIndex("SensorId", "CurrentSensorDateTimeUtc");

                    b.ToTable("Broadcasts", (string)null);
                });

            // At this step Flashes has no RawData property yet; that column comes with the later
            // migration.
            modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.FlashEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("BroadcastId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                        .HasColumnType("INTEGER");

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

                    b.Property<string>("SensorId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("BroadcastId");

                    // Unique, so a second flash with a Fingerprint already stored is rejected by
                    // the database instead of being added as a duplicate.
                    b.HasIndex("Fingerprint")
                        .IsUnique();

                    b.HasIndex("SensorId", "DateTimeUtc");

                    b.ToTable("Flashes", (string)null);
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

                    // EF Core leaves this column out of an insert when the property holds 0, the
                    // CLR default for long, and the SQL default then fills it; a nonzero value set
                    // in code is written as given.
                    b.Property<long>("TimestampUtc")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TimestampUtc");

                    b.ToTable("SensorCommunications", (string)null);
                });

            modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.SensorFlashStateEntity", b =>
                {
                    b.Property<string>("SensorId")
                        .HasColumnType("TEXT");

                    b.Property<int>("LastFlashCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LastIndex")
                        .HasColumnType("INTEGER");

                    // Marked as store-generated on insert and update, so EF Core reads the value
                    // back after saves; the SQL default only applies on insert.
                    b.Property<long>("UpdatedAtUtc")
                        .ValueGeneratedOnAddOrUpdate()
                        .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                        .HasColumnType("INTEGER");

                    // Keyed by the sensor ID string, so there is at most one state row per sensor.
                    b.HasKey("SensorId");

                    b.ToTable("SensorFlashState", (string)null);
                });

            modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.FlashEntity", b =>
                {
                    // Deleting a broadcast sets BroadcastId to NULL on its flashes instead of
                    // removing them, which works because BroadcastId is nullable.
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
}
