/*
 * An Entity Framework Core migration for the WsmContext model that adds an optional InstanceId
 * text column to the Stats table when applied, and removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250728084802_Added-InstanceId-To-Stat")]
    public partial class AddedInstanceIdToStat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing Stats rows get null here and no default
            // value is needed.
            migrationBuilder.AddColumn<string>(
                name: "InstanceId",
                table: "Stats",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column, so any InstanceId values stored after the upgrade
            // are lost.
            migrationBuilder.DropColumn(
                name: "InstanceId",
                table: "Stats");
        }
    }
}
