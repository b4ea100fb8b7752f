/*
 * An Entity Framework Core migration for WsmContext that adds an optional integer APIDelay column
 * to the PortalConfiguration table in Up and removes it again in Down.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251121124031_AddedApiDelay")]
    public partial class AddedApiDelay : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get NULL and no default value is needed.
            migrationBuilder.AddColumn<int>(
                name: "APIDelay",
                table: "PortalConfiguration",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column along with any delay values stored in it, so they
            // cannot be recovered by reapplying Up.
            migrationBuilder.DropColumn(
                name: "APIDelay",
                table: "PortalConfiguration");
        }
    }
}
