/*
 * EF Core migration that adds a required boolean EnableProfile column to AutoProvision, and drops
 * it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(Models.Context.WsmContext))]
    [Migration("20260611115445_SwitchApProfileStatus")]
    public partial class SwitchApProfileStatus : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in the table receive true from the default, which a non-nullable bit
            // column needs.
            migrationBuilder.AddColumn<bool>(
                name: "EnableProfile",
                table: "AutoProvision",
                type: "bit",
                nullable: false,
                defaultValue: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses stored EnableProfile values, and reapplying Up resets them all to
            // true.
            migrationBuilder.DropColumn(
                name: "EnableProfile",
                table: "AutoProvision");
        }
    }
}
