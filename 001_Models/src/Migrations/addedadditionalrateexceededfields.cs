/*
 * Reshapes the RateExceededLogs table as an Entity Framework Core migration. Up removes the
 * DynamicJitter and TenantId columns, renames Accountid and Regionid to Account and Region, and
 * adds nullable text columns ServiceName and MethodName. Down undoes each of these changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260708191620_added-additional-rate-exceeded-fields")]
    public partial class addedadditionalrateexceededfields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so Down can re-create DynamicJitter
            // and TenantId but cannot bring back their data.
            migrationBuilder.DropColumn(
                name: "DynamicJitter",
                table: "RateExceededLogs");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "RateExceededLogs");

            // A rename keeps the column's existing data and type, so old account values stay under
            // the new name.
            migrationBuilder.RenameColumn(
                name: "Accountid",
                table: "RateExceededLogs",
                newName: "Account");

            migrationBuilder.RenameColumn(
                name: "Regionid",
                table: "RateExceededLogs",
                newName: "Region");

            // Nullable, so rows that already exist need no default and hold null in both new
            // columns.
            migrationBuilder.AddColumn<string>(
                name: "ServiceName",
                table: "RateExceededLogs",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MethodName",
                table: "RateExceededLogs",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "DynamicJitter",
                table: "RateExceededLogs",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Re-added as nullable, so every existing row gets null.
            migrationBuilder.AddColumn<string>(
                name: "TenantId",
                table: "RateExceededLogs",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "Account",
                table: "RateExceededLogs",
                newName: "Accountid");

            migrationBuilder.RenameColumn(
                name: "Region",
                table: "RateExceededLogs",
                newName: "Regionid");

            // Whatever was recorded in ServiceName and MethodName after Up ran is lost here.
            migrationBuilder.DropColumn(
                name: "ServiceName",
                table: "RateExceededLogs");

            migrationBuilder.DropColumn(
                name: "MethodName",
                table: "RateExceededLogs");
        }
    }
}
