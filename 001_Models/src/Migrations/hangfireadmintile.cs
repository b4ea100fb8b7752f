/*
 * Entity Framework Core migration that adds a non-nullable boolean HangfireHealth column to
 * UserTileConfigurations, and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260430151624_hangfire-admin-tile")]
    public partial class hangfireadmintile : Migration {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Existing rows get the false default, which the non-nullable column needs; the column
            // is stored as bit.
            migrationBuilder.AddColumn<bool>(
                name: "HangfireHealth",
                table: "UserTileConfigurations",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Dropping the column discards every row's stored value, so a rollback loses these
            // settings.
            migrationBuilder.DropColumn(
                name: "HangfireHealth",
                table: "UserTileConfigurations");
        }
    }
}
