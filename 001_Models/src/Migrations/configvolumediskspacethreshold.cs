/*
 * Entity Framework Core migration for WsmContext that adds a nullable int column
 * VolumeAvailabilityThreshold to CustomSettings on Up and drops it on Down.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20241128100420_config-volume-disk-space-threshold")]
    public partial class configvolumediskspacethreshold : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing CustomSettings rows need no default and
            // hold NULL after the migration.
            migrationBuilder.AddColumn<int>(
                name: "VolumeAvailabilityThreshold",
                table: "CustomSettings",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any threshold values stored in it, so rolling back cannot
            // be undone without that data.
            migrationBuilder.DropColumn(
                name: "VolumeAvailabilityThreshold",
                table: "CustomSettings");
        }
    }
}
