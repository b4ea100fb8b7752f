/*
 * EF Core migration that adds a non-nullable bit column, EnableAdGroupSync, to PortalConfiguration
 * in Up and removes it in Down, so the two steps stay exact inverses.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250331215435_added-enable-ad-group-sync-toggle")]
    public partial class addedenableadgroupsynctoggle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of false lets existing rows get a
            // value when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "EnableAdGroupSync",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored toggle values, and applying Up again resets
            // every row to false.
            migrationBuilder.DropColumn(
                name: "EnableAdGroupSync",
                table: "PortalConfiguration");
        }
    }
}
