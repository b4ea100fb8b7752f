using Microsoft.EntityFrameworkCore.Migrations;
using Models;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class AddAnamolyTablesAndViews : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops these four tables and all their rows; a null schema means each is
            // dropped from the default schema.
            migrationBuilder.DropTable(
                name: "AnomalyAlerts",
                schema: null);

            migrationBuilder.DropTable(
                name: "AnomalySuppressors",
                schema: null);

            migrationBuilder.DropTable(
                name: "CohortBands",
                schema: null);

            migrationBuilder.DropTable(
                name: "WorkspaceBaselines",
                schema: null);
        }
    }
}
