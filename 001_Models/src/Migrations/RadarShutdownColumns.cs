/*
 * Adds three non-nullable columns to the Ec2InstanceTypes table, two int and one bit, when the
 * migration is applied, and Down drops the same three columns when it is rolled back. EF Core
 * picks which method runs from the migration history of the WsmContext database.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260603072008_RadarShutdownColumns")]
    public partial class RadarShutdownColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that already has rows needs a value for them,
            // so existing rows get 0.
            migrationBuilder.AddColumn<int>(
                name: "CpuSafeShutdownPercent",
                table: "Ec2InstanceTypes",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "ShutdownWarningMinutes",
                table: "Ec2InstanceTypes",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Existing rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "SimulateShutdown",
                table: "Ec2InstanceTypes",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards the values stored in them. Running Up again restores
            // only the defaults.
            migrationBuilder.DropColumn(
                name: "CpuSafeShutdownPercent",
                table: "Ec2InstanceTypes");

            migrationBuilder.DropColumn(
                name: "ShutdownWarningMinutes",
                table: "Ec2InstanceTypes");

            migrationBuilder.DropColumn(
                name: "SimulateShutdown",
                table: "Ec2InstanceTypes");
        }
    }
}
