/*
 * Entity Framework Core migration: Up adds a non-nullable LitigationHold flag to the
 * DirectoryWorkspaces table, and Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class addlitigationholdtoworkspace : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills the new column for rows that already exist, since a
            // non-nullable column needs a value for them.
            migrationBuilder.AddColumn<bool>(
                name: "LitigationHold",
                table: "DirectoryWorkspaces",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored LitigationHold value.
            migrationBuilder.DropColumn(
                name: "LitigationHold",
                table: "DirectoryWorkspaces");
        }
    }
}
