/*
 * An Entity Framework Core migration for WsmContext that adds a completion timestamp column to the
 * PortalTasks table when applied and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250627071544_cleanup-database-warnings")]
    public partial class cleanupdatabasewarnings : Migration
    {
        public cleanupdatabasewarnings()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows are left as NULL and no default value is
            // needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "CompletedDateTime",
                table: "PortalTasks",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, and any completion times stored in it are lost.
            migrationBuilder.DropColumn(
                name: "CompletedDateTime",
                table: "PortalTasks");
        }
    }
} 
