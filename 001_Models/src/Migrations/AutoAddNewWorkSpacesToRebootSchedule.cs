/*
 * Entity Framework Core migration that adds a nullable datetime2 column, LastWorkspaceSyncUtc, to
 * DirectorySchedules when applied and removes it on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations {

    /// <inheritdoc />
    public partial class AutoAddNewWorkSpacesToRebootSchedule : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Nullable, so existing schedule rows get NULL here and no default value is needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastWorkspaceSyncUtc",
                table: "DirectorySchedules",
                type: "datetime2",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder) {
            // Dropping the column discards any stored times, and applying Up again brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "LastWorkspaceSyncUtc",
                table: "DirectorySchedules");
        }
    }
}
