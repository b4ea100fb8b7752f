/*
 * Entity Framework Core migration that adds a table named WorkspaceStatsAgg15 holding one row of
 * aggregated workspace figures per instance and window start. Up creates the table, and Down drops
 * it so the migration can be rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251112120000_CreateWorkspaceViews")]
    /// <inheritdoc />
    public partial class CreateWorkspaceViews : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id, InstanceId, WindowStartUtc and CreatedUtc are required, so a row can be
            // stored even when some of its figures are absent. decimal(10,2) keeps two fractional
            // digits and at most 8 integer digits (up to 99,999,999.99). The network columns use
            // decimal(12,2), which allows up to 9,999,999,999.99. Id is an identity column
            // starting at 1 and rising by 1.
            migrationBuilder.CreateTable(
                name: "WorkspaceStatsAgg15",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InstanceId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    WindowStartUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CpuP50 = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    CpuP90 = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    CpuMax = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    RamP50 = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    RamP90 = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    RamMax = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    RootFreeGbMin = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    RootFreeDeltaGb = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    UserFreeGbMin = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    UserFreeDeltaGb = table.Column<decimal>(type: "decimal(10,2)", precision: 10, scale: 2, nullable: true),
                    NetRecvMb = table.Column<decimal>(type: "decimal(12,2)", precision: 12, scale: 2, nullable: true),
                    NetSentMb = table.Column<decimal>(type: "decimal(12,2)", precision: 12, scale: 2, nullable: true),
                    ProcCountMax = table.Column<int>(type: "int", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the identity Id alone. No unique constraint on InstanceId
                    // and WindowStartUtc is created here, so the database accepts several rows for
                    // the same instance and window.
                    table.PrimaryKey("PK_WorkspaceStatsAgg15", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table reverses Up, and every aggregated row stored in it is lost.
            migrationBuilder.DropTable(
                name: "WorkspaceStatsAgg15");
        }
    }
}
