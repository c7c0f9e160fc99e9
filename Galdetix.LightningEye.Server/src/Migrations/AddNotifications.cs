/*
 * Adds a Notifications table and its three indexes on migration, and drops it on rollback. The
 * indexes are created after the table because each one names it, and SQLite removes them when the
 * table is dropped.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galdetix.LightningEye.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id uses SQLite AUTOINCREMENT, so ids of deleted rows are not reused. EndDateTimeUtc
            // is the only nullable column, so a row can be stored without an end time.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    SensorId = table.Column<string>(type: "TEXT", nullable: false),
                    Flag = table.Column<ushort>(type: "INTEGER", nullable: false),
                    StartDateTimeUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    EndDateTimeUtc = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Notifications_EndDateTimeUtc",
                table: "Notifications",
                column: "EndDateTimeUtc");

            migrationBuilder.CreateIndex(
                name: "IX_Notifications_SensorId",
                table: "Notifications",
                column: "SensorId");

            // SensorId comes first, so queries for one sensor filtered on end time can seek on
            // both columns.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_SensorId_EndDateTimeUtc",
                table: "Notifications",
                columns: new[] { "SensorId", "EndDateTimeUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every stored notification row along with the table.
            migrationBuilder.DropTable(
                name: "Notifications");
        }
    }
}
