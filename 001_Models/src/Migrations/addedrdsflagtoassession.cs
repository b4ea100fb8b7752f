/*
 * Adds a non-nullable boolean IsRds column to the AppStreamSessions table through an Entity
 * Framework Core migration for WsmContext, and removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250904105842_added-rds-flag-to-as-session")]
    public partial class addedrdsflagtoassession : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false is needed because the column is non-nullable, so every row
            // already in the table receives false.
            migrationBuilder.AddColumn<bool>(
                name: "IsRds",
                table: "AppStreamSessions",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, so any IsRds values stored since Up ran are lost.
            migrationBuilder.DropColumn(
                name: "IsRds",
                table: "AppStreamSessions");
        }
    }
}
