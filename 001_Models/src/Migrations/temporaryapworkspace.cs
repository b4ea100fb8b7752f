/*
 * An Entity Framework Core migration for the WsmContext model that adds four nullable columns: a
 * datetime2 TemporaryExpiration on DirectoryWorkspaces, and EmailNotificationDays, ExtensionDays
 * and TemporaryDays int columns on AutoProvision. Down drops the same four columns, reversing Up.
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
    [Migration("20250514204721_temporary-ap-workspace")]
    public partial class temporaryapworkspace : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column added here is nullable, so existing rows receive NULL and no default
            // value is needed for the migration to succeed on populated tables.
            migrationBuilder.AddColumn<DateTime>(
                name: "TemporaryExpiration",
                table: "DirectoryWorkspaces",
                type: "datetime2",
                nullable: true);

            // The three AutoProvision columns are plain int values, with no constraints or
            // defaults set here.
            migrationBuilder.AddColumn<int>(
                name: "EmailNotificationDays",
                table: "AutoProvision",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ExtensionDays",
                table: "AutoProvision",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TemporaryDays",
                table: "AutoProvision",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any data stored in these columns, since DropColumn removes
            // them outright.
            migrationBuilder.DropColumn(
                name: "TemporaryExpiration",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropColumn(
                name: "EmailNotificationDays",
                table: "AutoProvision");

            migrationBuilder.DropColumn(
                name: "ExtensionDays",
                table: "AutoProvision");

            migrationBuilder.DropColumn(
                name: "TemporaryDays",
                table: "AutoProvision");
        }
    }
}
