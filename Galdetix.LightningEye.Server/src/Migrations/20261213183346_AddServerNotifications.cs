using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galdetix.LightningEye.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddServerNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CreatedAtUtc defaults to Unix seconds times 1000. For example, 1,700,000,000 s is
            // stored as 1,700,000,000,000, so rows inserted without it get whole-second precision.
            // SQLite does not enforce the 50-character limit on Component.
            migrationBuilder.CreateTable(
                name: "ServerNotifications",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Component = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PreviousStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false, defaultValueSql: "(CAST(strftime('%s','now') AS INTEGER) * 1000)"),
                    IsRead = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerNotifications", x => x.Id);
                });

            // These two indexes serve the date-range and unread-count queries.
            migrationBuilder.CreateIndex(
                name: "IX_ServerNotifications_CreatedAtUtc",
                table: "ServerNotifications",
                column: "CreatedAtUtc");

            migrationBuilder.CreateIndex(
                name: "IX_ServerNotifications_IsRead",
                table: "ServerNotifications",
                column: "IsRead");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its indexes with it.
            migrationBuilder.DropTable(
                name: "ServerNotifications");
        }
    }
}
