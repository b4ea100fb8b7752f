/*
 * Adds a non-nullable boolean AutoDeleteExcludeNotConnected column to the PortalConfiguration
 * table when applied, and drops it again when reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251007080036_AddedolumnAutoDeleteExcludeNotConnected")]
    public partial class AddedolumnAutoDeleteExcludeNotConnected : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value because the column is non-nullable, so each one gets
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "AutoDeleteExcludeNotConnected",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting deletes every value stored in the column, and reapplying Up resets all
            // rows to false.
            migrationBuilder.DropColumn(
                name: "AutoDeleteExcludeNotConnected",
                table: "PortalConfiguration");
        }
    }
}
