using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Models.Context;

#nullable disable

namespace Models.Migrations;

public partial class addedcostsummarylineandworkspaceprocesses : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes every stored cost summary line and workspace process row along with
        // both tables.
        migrationBuilder.DropTable(
            name: "CostSummaryLines");

        migrationBuilder.DropTable(
            name: "WorkspaceProcesses");
    }
}
