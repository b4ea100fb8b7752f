/*
 * Adds a stored computed geography column, GeoPoint, to the Regions and LocationCaches tables,
 * built from each row's Latitude and Longitude. Down drops both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260114134758_added-computed-geopoints")]
    public partial class addedcomputedgeopoints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The CASE yields NULL when either coordinate is missing, so the column must stay
            // nullable. geography::Point takes latitude first, then longitude, with SRID 4326. For
            // example, Latitude 52.5 and Longitude 13.4 give POINT(13.4 52.5). stored: true
            // persists the value when the row is written.
            migrationBuilder.AddColumn<NetTopologySuite.Geometries.Point>(
                name: "GeoPoint",
                table: "Regions",
                type: "geography",
                nullable: true,
                computedColumnSql: "CASE WHEN Latitude IS NULL OR Longitude IS NULL THEN NULL ELSE geography::Point(Latitude, Longitude, 4326) END",
                stored: true);

            // Same expression as for Regions, so points in both tables share SRID 4326.
            migrationBuilder.AddColumn<NetTopologySuite.Geometries.Point>(
                name: "GeoPoint",
                table: "LocationCaches",
                type: "geography",
                nullable: true,
                computedColumnSql: "CASE WHEN Latitude IS NULL OR Longitude IS NULL THEN NULL ELSE geography::Point(Latitude, Longitude, 4326) END",
                stored: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the derived column goes; the Latitude and Longitude source data stay intact.
            migrationBuilder.DropColumn(
                name: "GeoPoint",
                table: "Regions");

            migrationBuilder.DropColumn(
                name: "GeoPoint",
                table: "LocationCaches");
        }
    }
}
