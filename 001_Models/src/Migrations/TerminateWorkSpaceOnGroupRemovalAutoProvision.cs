/*
 * Entity Framework Core migration for WsmContext that adds a non-null bit column
 * TerminateOnGroupRemoval to the AutoProvision table on upgrade and drops it on downgrade.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251009090422_Terminate WorkSpace On Group Removal AutoProvision")]
    public partial class TerminateWorkSpaceOnGroupRemovalAutoProvision : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills rows that already exist, so the column can be
            // non-nullable without failing on a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "TerminateOnGroupRemoval",
                table: "AutoProvision",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, so a later Up starts every row
            // at false again.
            migrationBuilder.DropColumn(
                name: "TerminateOnGroupRemoval",
                table: "AutoProvision");
        }
    }
}
