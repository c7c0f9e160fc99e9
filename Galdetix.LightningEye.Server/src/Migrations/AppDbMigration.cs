/*
 * Converts the EFieldData column of the Broadcasts table from a string stored as TEXT to an int
 * stored as INTEGER when applied, and back to TEXT when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galdetix.LightningEye.Server.Migrations
{
    /// <inheritdoc />
    public partial class AppDbMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the stored type changes here: the column stays non-nullable in both directions.
            migrationBuilder.AlterColumn<int>(
                name: "EFieldData",
                table: "Broadcasts",
                type: "INTEGER",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirrors Up with the old and new types swapped, so a rollback restores the TEXT
            // column.
            migrationBuilder.AlterColumn<string>(
                name: "EFieldData",
                table: "Broadcasts",
                type: "TEXT",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "INTEGER");
        }
    }
}
