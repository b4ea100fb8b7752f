/*
 * Entity Framework Core migration that adds a required boolean NestedVirtualizationEnabled column
 * to DirectoryWorkspaces on upgrade and drops it on rollback.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace Models.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Models.Context;

    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260825144256_added-workspace-virtualization-flag")]
    public partial class addedworkspacevirtualizationflag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get false from the default value, so adding a non-nullable column does
            // not fail on data already in the table.
            migrationBuilder.AddColumn<bool>(
                name: "NestedVirtualizationEnabled",
                table: "DirectoryWorkspaces",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping loses stored flag values; reapplying Up resets every row to false.
            migrationBuilder.DropColumn(
                name: "NestedVirtualizationEnabled",
                table: "DirectoryWorkspaces");
        }
    }
}
