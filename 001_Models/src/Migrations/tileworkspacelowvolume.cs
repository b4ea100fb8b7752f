/*
 * An EF Core migration that adds a required boolean WorkspacesLowVolume column to
 * UserTileConfigurations, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    [DbContext (typeof(Models.Context.WsmContext))]
    [Migration("20241127151032_tile-workspace-low-volume")]
    /// <inheritdoc />
    public partial class tileworkspacelowvolume : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows are filled with the default false;
            // "bit" is the SQL Server boolean type.
            migrationBuilder.AddColumn<bool>(
                name: "WorkspacesLowVolume",
                table: "UserTileConfigurations",
                type: "bit",
                nullable: false,
                defaultValue: false
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes any values already stored in the column.
            migrationBuilder.DropColumn(
                name: "WorkspacesLowVolume",
                table: "UserTileConfigurations"
            );
        }
    }
}
