/*
 * Adds two columns to the WorkspacesPoolSessions table: a required float DurationHours and a
 * nullable int WorkspacePriceId, which is indexed and linked by foreign key to
 * WorkSpacePricing.Id. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20241217113843_added-session-pricing-properties")]
    public partial class addedsessionpricingproperties : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0.0, since a non-null column needs a value for rows already
            // present.
            migrationBuilder.AddColumn<double>(
                name: "DurationHours",
                table: "WorkspacesPoolSessions",
                type: "float",
                nullable: false,
                defaultValue: 0.0);

            // Nullable, so existing sessions can stay without a price.
            migrationBuilder.AddColumn<int>(
                name: "WorkspacePriceId",
                table: "WorkspacesPoolSessions",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesPoolSessions_WorkspacePriceId",
                table: "WorkspacesPoolSessions",
                column: "WorkspacePriceId");

            // NoAction makes the database refuse to delete a pricing row that sessions still
            // reference, rather than cascading or nulling.
            migrationBuilder.AddForeignKey(
                name: "FK_WorkspacesPoolSessions_WorkSpacePricing_WorkspacePriceId",
                table: "WorkspacesPoolSessions",
                column: "WorkspacePriceId",
                principalTable: "WorkSpacePricing",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because it depends on the column and index removed
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_WorkspacesPoolSessions_WorkSpacePricing_WorkspacePriceId",
                table: "WorkspacesPoolSessions");

            migrationBuilder.DropIndex(
                name: "IX_WorkspacesPoolSessions_WorkspacePriceId",
                table: "WorkspacesPoolSessions");

            migrationBuilder.DropColumn(
                name: "DurationHours",
                table: "WorkspacesPoolSessions");

            migrationBuilder.DropColumn(
                name: "WorkspacePriceId",
                table: "WorkspacesPoolSessions");
        }
    }
}
