/*
 * Adds two non-nullable columns to the PortalConfiguration table, an integer threshold and a bit
 * flag, and Down drops them again to roll back. Existing rows get the default values because
 * neither column allows null.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <summary>
    /// Add background load-shedding throttle fields to PortalConfiguration.
    /// </summary>
    [DbContext(typeof(WsmContext))]
    [Migration("20260313134149_HangfireThrottle")]
    public partial class HangfireThrottle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows are filled with 500, since a non-nullable column needs a value for
            // each row already present.
            migrationBuilder.AddColumn<int>(
                name: "BackgroundQueueDepthThreshold",
                table: "PortalConfiguration",
                type: "int",
                nullable: false,
                defaultValue: 500);

            // The SQL bit type holds the bool, and the true default turns shedding on for existing
            // rows.
            migrationBuilder.AddColumn<bool>(
                name: "EnableBackgroundLoadShedding",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, so running Up again restores only the defaults.
            migrationBuilder.DropColumn(
                name: "BackgroundQueueDepthThreshold",
                table: "PortalConfiguration");

            migrationBuilder.DropColumn(
                name: "EnableBackgroundLoadShedding",
                table: "PortalConfiguration");
        }
    }
}
