/*
 * Entity Framework Core migration that adds an optional RegCodeAlias text column to the
 * DirectoryWorkspaces table on upgrade and removes it on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class AddedRegCodeAliasToWorkspace : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing workspace rows need no value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "RegCodeAlias",
                table: "DirectoryWorkspaces",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any aliases already stored, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "RegCodeAlias",
                table: "DirectoryWorkspaces");
        }
    }
}
