using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260325170000_DeDupeErrorLogsIndex")]
    public partial class DeDupeErrorLogsIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Fingerprint narrows from 300 to 64 characters so it fits the index key; longer values
            // must be shortened first, or SQL Server rejects the change.
            migrationBuilder.AlterColumn<string>(
                name: "Fingerprint",
                table: "WsmLogs",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(300)",
                oldMaxLength: 300,
                oldNullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_WsmLogs_Fingerprint_LastSeenUtc",
                table: "WsmLogs",
                columns: new[] { "Fingerprint", "LastSeenUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_WsmLogs_Fingerprint_LastSeenUtc",
                table: "WsmLogs");

            migrationBuilder.AlterColumn<string>(
                name: "Fingerprint",
                table: "WsmLogs",
                type: "nvarchar(300)",
                maxLength: 300,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(64)",
                oldMaxLength: 64,
                oldNullable: true);
        }
    }
}
