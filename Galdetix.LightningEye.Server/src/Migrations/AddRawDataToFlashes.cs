/*
 * Adds a nullable text RawData column to the Flashes table and drops it again on rollback. The
 * migration ID sorts after AddSensorCommunications, so the runner applies that migration first and
 * SensorCommunications already exists when this one runs. BuildTargetModel records the whole model
 * as it stands once Up has run: the Broadcasts, Flashes, SensorCommunications and SensorFlashState
 * tables, plus the optional link from each flash to a broadcast. Up and Down must stay exact
 * inverses, so that migrating down and then up again gives the same schema.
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
    [Migration("20260223150000_AddRawDataToFlashes")]
    public class AddRawDataToFlashes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so rows already in Flashes get NULL; a
            // required column would need a default value for those rows.
            migrationBuilder.AddColumn<string>(
                name: "RawData",
                table: "Flashes",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any raw data stored in this column, while the rest of each
            // Flashes row is kept.
            migrationBuilder.DropColumn(
                name: "RawData",
                table: "Flashes");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Describes the model as it stands after Up, tied to AppDbContext and this migration
            // by the attributes on the class; it must match the schema Up leaves behind.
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

                    // The default stores the insert time as milliseconds since the Unix epoch, but
                    // only to whole seconds: strftime('%s','now') gives, say, 1700000000, and
                    // times 1000 that is 1700000000000, so database-filled values always end in
                    // three zeros.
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

                    // This composite index serves lookups of one sensor's broadcasts filtered or
                    // ordered by sensor time; the single-column SensorId index above is kept
                    // alongside it.
                    b.HasIndex("SensorId", "CurrentSensorDateTimeUtc");

                    b.ToTable("Broadcasts", (string)null);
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

                    // There is no IsRequired here, which matches the nullable column added by Up;
                    // the RawData on Broadcasts stays required.
                    b.Property<string>("RawData")
                        .HasColumnType("TEXT");

                    b.Property<string>("SensorId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("BroadcastId");

                    // Unique, so inserting a second flash whose Fingerprint is already stored
                    // fails with a constraint error instead of adding a duplicate row.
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
                    // back after saves; the SQL default itself fills it only on insert.
                    b.Property<long>("UpdatedAtUtc")
                        .ValueGeneratedOnAddOrUpdate()
                        .HasDefaultValueSql("(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                        .HasColumnType("INTEGER");

                    // Keyed by the SensorId string, so there is at most one state row per sensor.
                    b.HasKey("SensorId");

                    b.ToTable("SensorFlashState", (string)null);
                });

            modelBuilder.Entity("Galdetix.LightningEye.Server.Data.Entities.FlashEntity", b =>
                {
                    // BroadcastId is nullable, so a flash may belong to no broadcast. Deleting a
                    // broadcast sets BroadcastId to NULL on its flashes rather than deleting them.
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
