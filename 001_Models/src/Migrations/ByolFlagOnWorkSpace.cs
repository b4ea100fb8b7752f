/*
 * EF Core migration that adds a nullable bit column named Byol to the DirectoryWorkspaces table on
 * upgrade and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260323122424_ByolFlagOnWorkSpace")]
    public partial class ByolFlagOnWorkSpace : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows receive NULL, so no default value is required.
            migrationBuilder.AddColumn<bool>(
                name: "Byol",
                table: "DirectoryWorkspaces",
                type: "bit",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "Byol",
                table: "DirectoryWorkspaces");
        }
    }
}
