/*
 * Rolls back the addedworkspacecolconfigs migration by removing the user workspace column
 * configuration table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class addedworkspacecolconfigs : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row it holds.
            migrationBuilder.DropTable("UserWorkspaceColumnConfigurations");
        }
    }
}
