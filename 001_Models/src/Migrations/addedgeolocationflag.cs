/*
 * Adds a non-nullable boolean GeoLocationEnabled column to the PortalConfiguration table as an
 * Entity Framework Core migration tied to WsmContext, with Down removing it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260212141736_added-geolocation-flag")]
[DbContext(typeof(WsmContext))]
public partial class addedgeolocationflag : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows are filled with false through defaultValue, since a non-nullable column
        // added to a populated table needs a value for each of them.
        migrationBuilder.AddColumn<bool>(
            name: "GeoLocationEnabled",
            table: "PortalConfiguration",
            type: "bit",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored flag, so rolling back and reapplying resets
        // all rows to false.
        migrationBuilder.DropColumn(
            name: "GeoLocationEnabled",
            table: "PortalConfiguration");
    }
}
