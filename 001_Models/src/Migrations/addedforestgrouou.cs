/*
 * Entity Framework Core migration that adds an optional ForestGroupOu text column to the
 * PortalConfiguration table when applied, and removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250331085018_added-forest-grou-ou")]
    public partial class addedforestgrouou : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value; the declared type and maxLength
            // both cap it at 350 characters.
            migrationBuilder.AddColumn<string>(
                name: "ForestGroupOu",
                table: "PortalConfiguration",
                type: "nvarchar(350)",
                maxLength: 350,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, so a rollback loses that data.
            migrationBuilder.DropColumn(
                name: "ForestGroupOu",
                table: "PortalConfiguration");
        }
    }
}
