/*
 * EF Core migration that adds a required boolean DisableCloudWatch column to the
 * PortalConfiguration table and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251201125601_AddedCloudwatchSwitch")]
    public partial class AddedCloudwatchSwitch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need the default of false to be stored
            // in the bit column.
            migrationBuilder.AddColumn<bool>(
                name: "DisableCloudWatch",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, so any stored flag values are lost.
            migrationBuilder.DropColumn(
                name: "DisableCloudWatch",
                table: "PortalConfiguration");
        }
    }
}
