using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class CreateWorkspaceViews : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the fifteen-minute aggregate stats table, discarding every stored
            // row.
            migrationBuilder.DropTable(
                name: "WorkspaceStatsAgg15");
        }
    }
}
