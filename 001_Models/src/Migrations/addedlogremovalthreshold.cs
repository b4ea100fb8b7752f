/*
 * Schema migration that adds an integer LogRemovalDays column to the PortalConfiguration table in
 * Up and drops it again in Down, so rolling back returns the table to its earlier shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250627070327_added-log-removal-threshold")]
    public partial class addedlogremovalthreshold : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column accepts null, and inserts that omit it receive 0 from the database
            // default.
            migrationBuilder.AddColumn<int>(
                name: "LogRemovalDays",
                table: "PortalConfiguration",
                type: "int",
                nullable: true,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any values stored in the column are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "LogRemovalDays",
                table: "PortalConfiguration");
        }
    }
}
