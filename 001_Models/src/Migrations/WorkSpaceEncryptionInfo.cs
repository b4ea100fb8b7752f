/*
 * Adds three columns to the DirectoryWorkspaces table and removes them again on rollback. Up adds
 * a nullable string of at most 250 characters and two non-nullable bit flags, and Down drops those
 * same three columns, so applying and then reverting leaves the table schema as it was.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class WorkSpaceEncryptionInfo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "KmsArn",
                table: "DirectoryWorkspaces",
                type: "nvarchar(250)",
                maxLength: 250,
                nullable: true);

            // A non-nullable column added to a table with existing rows needs a default, so every
            // existing row starts as false.
            migrationBuilder.AddColumn<bool>(
                name: "RootVolumeEncryptionEnabled",
                table: "DirectoryWorkspaces",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "UserVolumeEncryptionEnabled",
                table: "DirectoryWorkspaces",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and reapplying Up brings the columns back as
            // null or false, not the old data.
            migrationBuilder.DropColumn(
                name: "KmsArn",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropColumn(
                name: "RootVolumeEncryptionEnabled",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropColumn(
                name: "UserVolumeEncryptionEnabled",
                table: "DirectoryWorkspaces");
        }
    }
}
