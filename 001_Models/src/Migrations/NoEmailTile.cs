/*
 * An EF Core migration that adds a required boolean NoEmail column to UserTileConfigurations in Up
 * and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260401101748_NoEmailTile")]
    public partial class NoEmailTile : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in the table get false, because a non-nullable column needs a default
            // value before it can be added to a table that has data.
            migrationBuilder.AddColumn<bool>(
                name: "NoEmail",
                table: "UserTileConfigurations",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes any stored NoEmail values, so rolling back and then
            // applying again sets every row to false.
            migrationBuilder.DropColumn(
                name: "NoEmail",
                table: "UserTileConfigurations");
        }
    }
}
