/*
 * Adds an optional EntraURI text column of up to 250 characters to the PortalConfiguration table,
 * and Down drops it again to undo the schema change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    public partial class AllowsCustomEntraUri : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing PortalConfiguration rows need no value when the column is
            // added.
            migrationBuilder.AddColumn<string>(name: "EntraURI", table: "PortalConfiguration", type: "nvarchar(250)", maxLength: 250, nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any URI values stored in it.
            migrationBuilder.DropColumn(name: "EntraURI", table: "PortalConfiguration");
        }
    }
}
