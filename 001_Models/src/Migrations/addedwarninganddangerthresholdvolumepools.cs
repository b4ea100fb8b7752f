/*
 * An Entity Framework Core migration that adds two nullable integer threshold columns for pool
 * volume to the CustomSettings table, and removes them again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250807093702_added-warning-and-danger-threshold-volume-pools")]
    /// <inheritdoc />
    public partial class addedwarninganddangerthresholdvolumepools : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default, so existing CustomSettings rows simply
            // hold NULL after the upgrade.
            migrationBuilder.AddColumn<int>(
                name: "PoolsVolumeDangerThreshold",
                table: "CustomSettings",
                type: "int",
                nullable: true);

            // The warning threshold is added with the same nullable int shape as the danger
            // threshold.
            migrationBuilder.AddColumn<int>(
                name: "PoolsVolumeWarningThreshold",
                table: "CustomSettings",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns, so any thresholds stored in them are lost.
            migrationBuilder.DropColumn(
                name: "PoolsVolumeDangerThreshold",
                table: "CustomSettings");

            migrationBuilder.DropColumn(
                name: "PoolsVolumeWarningThreshold",
                table: "CustomSettings");
        }
    }
}
