/*
 * An Entity Framework Core migration on the WsmContext model that adds a required boolean
 * DiagnosticsEnabled column to the TroubleShootRequests table and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260615105207_SendDiagnoticsSwith")]
    public partial class SendDiagnoticsSwith : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row, which a NOT NULL column added to a
            // non-empty table needs.
            migrationBuilder.AddColumn<bool>(
                name: "DiagnosticsEnabled",
                table: "TroubleShootRequests",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, so any stored values are lost.
            migrationBuilder.DropColumn(
                name: "DiagnosticsEnabled",
                table: "TroubleShootRequests");
        }
    }
}
