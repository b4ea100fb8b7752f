using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250401090000_added-entra-config")]
    public partial class addedentraconfig : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "EntraClientId",
                table: "PortalConfiguration",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "EntraEnabled",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "EntraSecret",
                table: "PortalConfiguration",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EntraTenantId",
                table: "PortalConfiguration",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "UseEntra",
                table: "AutoProvision",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "EntraClientId",
                table: "PortalConfiguration");

            migrationBuilder.DropColumn(
                name: "EntraEnabled",
                table: "PortalConfiguration");

            migrationBuilder.DropColumn(
                name: "EntraSecret",
                table: "PortalConfiguration");

            migrationBuilder.DropColumn(
                name: "EntraTenantId",
                table: "PortalConfiguration");

            migrationBuilder.DropColumn(
                name: "UseEntra",
                table: "AutoProvision");
        }
    }
}
