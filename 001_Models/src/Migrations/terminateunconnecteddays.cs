/*
 * Entity Framework Core migration that adds a nullable integer column,
 * TerminateNeverConnectedDays, to the CustomSettings table and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    [DbContext(typeof(Context.WsmContext))]
    [Migration("20260310100729_terminate-unconnected-days")]
    public partial class terminateunconnecteddays : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows get NULL and need no default value.
            migrationBuilder.AddColumn<int>("TerminateNeverConnectedDays", "CustomSettings", type: "int", nullable: true);
        }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it.
            migrationBuilder.DropColumn("TerminateNeverConnectedDays", "CustomSettings");
        }
    }
}
