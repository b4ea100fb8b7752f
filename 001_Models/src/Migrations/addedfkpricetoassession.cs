/*
 * Ties each AppStreamSessions row's PriceId to an AppStreamPricing Id with an indexed foreign key;
 * Down undoes both in reverse order.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations;
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WsmContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20250904111601_added-fk-price-to-as-session")]
public partial class addedfkpricetoassession : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The index covers the foreign key column, so joins and lookups from a price to its
        // sessions avoid a table scan.
        migrationBuilder.CreateIndex(
            name: "IX_AppStreamSessions_PriceId",
            table: "AppStreamSessions",
            column: "PriceId");

        // NoAction makes the database reject deleting a pricing row that sessions still reference.
        migrationBuilder.AddForeignKey(
            name: "FK_AppStreamSessions_AppStreamPricing_PriceId",
            table: "AppStreamSessions",
            column: "PriceId",
            principalTable: "AppStreamPricing",
            principalColumn: "Id",
            onDelete: ReferentialAction.NoAction);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint goes first, mirroring Up, before its index is removed.
        migrationBuilder.DropForeignKey(
            name: "FK_AppStreamSessions_AppStreamPricing_PriceId",
            table: "AppStreamSessions");

        migrationBuilder.DropIndex(
            name: "IX_AppStreamSessions_PriceId",
            table: "AppStreamSessions");
    }
}
