/*
 * EF Core migration that adds one Tile row with Id 39 on upgrade and removes it by that Id on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20241127151032_tile-workspace-low-volume")]
public partial class tileworkspacelowvolume : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Each value matches the column at the same position, so both lists must change together.
        migrationBuilder.InsertData(
            table: "Tile",
            columns: [ "Id", "ParentTileGroupTypeId", "Title", "Subtitle", "Link", "TileInUseGroup", "TileReportGroup", "IsVideo", "Glyph", "IsAdmin", "Offer", "Display", "Color", "OfferDescription", "Priority" ],
            values: new object[,] {
                { 39, 2, "Workspace: Connect", "you can't work on the go unless you are connected", "#", "", "", false, "wifi", false, false, true, "#daba3b", null, 0 }
            });
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
        // Removes any row with Id 39, including later edits to the seeded row.
        migrationBuilder.DeleteData(
            table: "Tile",
            keyColumn: "Id",
            keyValue: 39);
    }
}
