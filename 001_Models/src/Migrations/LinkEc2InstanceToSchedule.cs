/*
 * EF Core migration that gives each EC2 instance row an optional link to a schedule row. Up adds
 * the column, its index and then the foreign key, and Down removes them in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable RSEXPERIMENTAL002
#nullable disable

namespace Models.Migrations
{
    public partial class LinkEc2InstanceToSchedule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing instance rows stay valid and hold null until a schedule is
            // assigned.
            migrationBuilder.AddColumn<int>(
                name: "Ec2ScheduleId",
                table: "Ec2Instances",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Ec2Instances_Ec2ScheduleId",
                table: "Ec2Instances",
                column: "Ec2ScheduleId");

            // No onDelete argument is given, so the default referential action of AddForeignKey
            // applies.
            migrationBuilder.AddForeignKey(
                name: "FK_Ec2Instances_Ec2Schedules_Ec2ScheduleId",
                table: "Ec2Instances",
                column: "Ec2ScheduleId",
                principalTable: "Ec2Schedules",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because the column cannot be dropped while a foreign key
            // still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_Ec2Instances_Ec2Schedules_Ec2ScheduleId",
                table: "Ec2Instances");

            migrationBuilder.DropIndex(
                name: "IX_Ec2Instances_Ec2ScheduleId",
                table: "Ec2Instances");

            // Dropped last, once neither the key nor the index depends on it.
            migrationBuilder.DropColumn(
                name: "Ec2ScheduleId",
                table: "Ec2Instances");
        }
    }
}
