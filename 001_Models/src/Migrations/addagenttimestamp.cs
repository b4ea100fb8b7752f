/*
 * An Entity Framework Core migration for WsmContext that adds a nullable AgentTimestamp datetime2
 * column to the DirectoryWorkspaces table, and removes it again on rollback.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Models.Context;


namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260728141253_add-agent-timestamp")]
    #pragma warning disable CA1062
    public partial class addagenttimestamp : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<DateTime>(
                name: "AgentTimestamp",
                table: "DirectoryWorkspaces",
                type: "datetime2",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any timestamps stored in it.
            migrationBuilder.DropColumn(
                name: "AgentTimestamp",
                table: "DirectoryWorkspaces");
        }
    }
}
