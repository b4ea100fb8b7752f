/*
 * Entity Framework Core migration for WsmContext that widens the nullable Value column of
 * TagValues from nvarchar(50) to nvarchar(150), and narrows it back on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260512084812_extended-tag-value-length")]
    public partial class extendedtagvaluelength : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Widening the column keeps every stored value as it is, and the column stays
            // nullable, so existing rows need no default.
            migrationBuilder.AlterColumn<string>(
                oldClrType: typeof(string),
                oldType: "nvarchar(50)",
                oldMaxLength: 50,
                oldNullable: true,
                nullable: true,
                name: "Value",
                type: "nvarchar(150)",
                maxLength: 150,
                table: "TagValues");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // On SQL Server, shrinking back to 50 characters fails if any row holds a longer
            // Value, so those rows must be shortened before rolling back.
            migrationBuilder.AlterColumn<string>(
                oldClrType: typeof(string),
                oldType: "nvarchar(150)",
                oldMaxLength: 150,
                oldNullable: true,
                nullable: true,
                name: "Value",
                type: "nvarchar(50)",
                maxLength: 50,
                table: "TagValues");
        }
    }
}
