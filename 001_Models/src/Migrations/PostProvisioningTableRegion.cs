/*
 * Adds an optional Region text column, up to 100 characters, to the PostProvisioningPackages table
 * when applied, and removes it when rolled back.
 */
#pragma warning disable CA1861

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260202154305_PostProvisioningTableRegion")]
    public partial class PostProvisioningTableRegion : Migration
    {
        public PostProvisioningTableRegion() { }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "Region",
                table: "PostProvisioningPackages",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every Region value stored since the migration was
            // applied.
            migrationBuilder.DropColumn(
                name: "Region",
                table: "PostProvisioningPackages");
        }
    }
}

#pragma warning restore CA1861
