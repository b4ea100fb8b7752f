/*
 * Adds a nullable decimal Saving column to the Hours table of the WsmContext database when
 * applied, and drops it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250502095647_added-savings-to-hours")]
    public partial class addedsavingstohours : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Hours rows get null instead of needing a default;
            // decimal(18,2) keeps two decimal places, such as 12345.67.
            migrationBuilder.AddColumn<decimal>(
                name: "Saving",
                table: "Hours",
                type: "decimal(18,2)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any Saving values already stored.
            migrationBuilder.DropColumn(
                name: "Saving",
                table: "Hours");
        }
    }
}
