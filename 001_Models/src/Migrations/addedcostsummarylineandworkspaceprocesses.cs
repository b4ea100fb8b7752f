/*
 * Entity Framework Core migration for WsmContext that creates two SQL Server tables:
 * CostSummaryLines, holding only an identity key, and WorkspaceProcesses, holding per-process
 * usage rows. Applying the migration runs Up, and reverting it runs Down, which drops both tables
 * and their data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;
using Models.Context;

#nullable disable

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20250611143058_added-costsummary-line-and-workspace-processes")]
public partial class addedcostsummarylineandworkspaceprocesses : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The "1, 1" identity annotation makes SQL Server number Id from seed 1 in steps of 1, so
        // inserts supply no key.
        migrationBuilder.CreateTable(
            name: "CostSummaryLines",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CostSummaryLines", x => x.Id);
            });

        // Username starts at 50 characters; change-ws-process-username-length widens it. InstanceId
        // comes with AddedInstanceIdToActivityAndProcess.
        migrationBuilder.CreateTable(
            name: "WorkspaceProcesses",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                ComputeTypeName = table.Column<string>(type: "varchar(25)", maxLength: 25, nullable: true),
                Username = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true),
                ProcessName = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: true),
                ProcessorUsage = table.Column<byte>(type: "tinyint", nullable: false),
                MemoryUsage = table.Column<long>(type: "bigint", nullable: false),
                ProcessCount = table.Column<short>(type: "smallint", nullable: false),
                ProcessUsername = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: true),
                CreatedDate = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                // The key covers only the generated Id, so rows with identical process, user and
                // timestamp values can still be stored side by side.
                table.PrimaryKey("PK_WorkspaceProcesses", x => x.Id);
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Neither table created here references the other, so the drop order between these two
        // calls has no effect on success.
        migrationBuilder.DropTable(
            name: "CostSummaryLines");

        migrationBuilder.DropTable(
            name: "WorkspaceProcesses");
    }
}
