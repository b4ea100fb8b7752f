/*
 * Adds a non-nullable boolean Anomalies column to the UserTileConfigurations table and removes it
 * again when the migration is rolled back.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Models.Context.WsmContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260109074731_UsersAnomalyTile")]
    public partial class UsersAnomalyTile : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows already in the table need a value; defaultValue
            // false fills them.
            migrationBuilder.AddColumn<bool>(
                name: "Anomalies",
                table: "UserTileConfigurations",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back this way discards every stored Anomalies value.
            migrationBuilder.DropColumn(
                name: "Anomalies",
                table: "UserTileConfigurations");
        }
    }
}
