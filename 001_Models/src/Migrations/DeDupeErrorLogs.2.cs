/*
 * Swaps the plain index on SystemLogs.ErrorCode for a unique filtered one, and Down swaps it back.
 * Each direction drops the index by name before recreating it under the same name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260325164114_DeDupeErrorLogs")]
    public partial class DeDupeErrorLogs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SystemLogs_ErrorCode",
                table: "SystemLogs");

            // The filter leaves null ErrorCode rows out of the index, so any number of them may
            // exist, while each non-null code may appear only once. Creating the index fails if
            // duplicate codes are already stored.
            migrationBuilder.CreateIndex(
                name: "IX_SystemLogs_ErrorCode",
                table: "SystemLogs",
                column: "ErrorCode",
                unique: true,
                filter: "[ErrorCode] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SystemLogs_ErrorCode",
                table: "SystemLogs");

            // Without the unique flag and filter, duplicate codes are accepted again.
            migrationBuilder.CreateIndex(
                name: "IX_SystemLogs_ErrorCode",
                table: "SystemLogs",
                column: "ErrorCode");
        }
    }
}
