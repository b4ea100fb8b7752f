/*
 * An Entity Framework Core schema migration for WsmContext. Up adds two nullable text columns,
 * City and CountryCode, to the LocationCaches table, and Down drops them again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250925090242_added-detail-region-and-country-code-to-ip-cache")]
    public partial class addeddetailregionandcountrycodetoipcache : Migration {

        /// <summary>
        /// Entity Framework Core creates migration classes through a public parameterless
        /// constructor, and this one adds no setup.
        /// </summary>
        public addeddetailregionandcountrycodetoipcache() {

        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are nullable, so existing rows get NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "City",
                table: "LocationCaches",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CountryCode",
                table: "LocationCaches",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the columns in the reverse order that Up added them, which restores the
            // earlier schema. Any values stored in these columns are lost.
            migrationBuilder.DropColumn(
                name: "CountryCode",
                table: "LocationCaches");

            migrationBuilder.DropColumn(
                name: "City",
                table: "LocationCaches");
        }
    }
}
