/*
 * Builds the SQLite schema for the app. It creates a Broadcasts table of sensor readings, a
 * Flashes table whose rows may point back to a broadcast, and a SensorFlashState table with one
 * row per sensor. Up creates the tables first, then the indexes; the foreign key on Flashes
 * targets Broadcasts, which is created before it. Down drops the referencing table before the
 * table it references. Time columns are INTEGER values, and the creation and update columns fall
 * back to a database-side default in milliseconds.
 */
namespace Galdetix.LightningEye.Server.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class InitialCreateApp : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id uses SQLite AUTOINCREMENT, so ids of deleted rows are not handed out again. The
            // unsigned flag columns are stored as plain INTEGER. CreatedAtUtc defaults to the
            // current Unix time in seconds multiplied by 1000, so a row inserted at Unix second
            // 100 gets 100000. The default is whole seconds expressed in milliseconds and never
            // carries a sub-second part.
            migrationBuilder.CreateTable(
                name: "Broadcasts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SensorId = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentSensorDateTimeUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    AlertLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    ActiveFlags = table.Column<ushort>(type: "INTEGER", nullable: false),
                    SystemLevelStatusFlags = table.Column<ushort>(type: "INTEGER", nullable: false),
                    RelayStatusFlags = table.Column<byte>(type: "INTEGER", nullable: false),
                    EFieldData = table.Column<string>(type: "TEXT", nullable: false),
                    FlashIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    FlashCount = table.Column<int>(type: "INTEGER", nullable: false),
                    RawData = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false, defaultValueSql: "(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                },
                constraints: table => { table.PrimaryKey("PK_Broadcasts", x => x.Id); });

            // Keyed by SensorId alone, so each sensor has at most one row. A second insert for the
            // same sensor fails, and changes must update the existing row. The table has no
            // foreign key to the other tables.
            migrationBuilder.CreateTable(
                name: "SensorFlashState",
                columns: table => new
                {
                    SensorId = table.Column<string>(type: "TEXT", nullable: false),
                    LastIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    LastFlashCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false, defaultValueSql: "(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                },
                constraints: table => { table.PrimaryKey("PK_SensorFlashState", x => x.SensorId); });

            // BroadcastId is nullable so that a flash can exist without a broadcast and can
            // outlive the broadcast it came from.
            migrationBuilder.CreateTable(
                name: "Flashes",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SensorId = table.Column<string>(type: "TEXT", nullable: false),
                    BroadcastId = table.Column<long>(type: "INTEGER", nullable: true),
                    DateTimeUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    DirectionDegrees = table.Column<int>(type: "INTEGER", nullable: false),
                    DistanceMeters = table.Column<int>(type: "INTEGER", nullable: false),
                    FlashFlags = table.Column<ushort>(type: "INTEGER", nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false, defaultValueSql: "(CAST(strftime('%s','now') AS INTEGER) * 1000)")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Flashes", x => x.Id);
                    // Deleting a Broadcasts row sets BroadcastId to null in its flashes rather
                    // than deleting those flashes or blocking the delete.
                    table.ForeignKey(
                        name: "FK_Flashes_Broadcasts_BroadcastId",
                        column: x => x.BroadcastId,
                        principalTable: "Broadcasts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Broadcasts_SensorId",
                table: "Broadcasts",
                column: "SensorId");

            // With SensorId as the leading column, queries can filter by sensor and then use a
            // range or ordering on CurrentSensorDateTimeUtc.
            migrationBuilder.CreateIndex(
                name: "IX_Broadcasts_SensorId_CurrentSensorDateTimeUtc",
                table: "Broadcasts",
                columns: new[]
                {
                    "SensorId", "CurrentSensorDateTimeUtc"
                });

            migrationBuilder.CreateIndex(
                name: "IX_Flashes_BroadcastId",
                table: "Flashes",
                column: "BroadcastId");

            // Unique, so inserting a flash whose Fingerprint already exists fails with a
            // constraint error. This makes the fingerprint the database-level duplicate check for
            // flashes.
            migrationBuilder.CreateIndex(
                name: "IX_Flashes_Fingerprint",
                table: "Flashes",
                column: "Fingerprint",
                unique: true);

            // Serves per-sensor lookups of flashes ordered or bounded by DateTimeUtc.
            migrationBuilder.CreateIndex(
                name: "IX_Flashes_SensorId_DateTimeUtc",
                table: "Flashes",
                columns: new[]
                {
                    "SensorId", "DateTimeUtc"
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Flashes must go before Broadcasts because its foreign key references Broadcasts.
            migrationBuilder.DropTable(
                name: "Flashes");

            migrationBuilder.DropTable(
                name: "SensorFlashState");

            migrationBuilder.DropTable(
                name: "Broadcasts");
        }
    }
}
