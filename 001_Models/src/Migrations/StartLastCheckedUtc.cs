/*
 * Entity Framework Core migration that adds a nullable datetime2 column LastTriggeredUtc to the
 * WorkSpacesStartSchedules table, and drops it again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260309135800_StartLastCheckedUtc")]
    public partial class StartLastCheckedUtc : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing schedule rows are left null and no default value
            // is needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastTriggeredUtc",
                table: "WorkSpacesStartSchedules",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; any values stored in the column are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "LastTriggeredUtc",
                table: "WorkSpacesStartSchedules");
        }
    }
}
