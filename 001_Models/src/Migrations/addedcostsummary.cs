using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250415090000_added-cost-summary")]
    /// <inheritdoc />
    public partial class addedcostsummary : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "CostSummaries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ActualCost = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    AutoChanged = table.Column<int>(type: "int", nullable: false),
                    AutoStopHours = table.Column<int>(type: "int", nullable: false),
                    ChangePending = table.Column<int>(type: "int", nullable: false),
                    Disabled = table.Column<int>(type: "int", nullable: false),
                    Hourly = table.Column<int>(type: "int", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Month = table.Column<int>(type: "int", nullable: false),
                    Monthly = table.Column<int>(type: "int", nullable: false),
                    NotOptimised = table.Column<int>(type: "int", nullable: false),
                    Optimised = table.Column<bool>(type: "bit", nullable: false),
                    OptimisedCost = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Orphaned = table.Column<int>(type: "int", nullable: false),
                    Savings = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalHours = table.Column<int>(type: "int", nullable: false),
                    Unused = table.Column<int>(type: "int", nullable: false),
                    WorkSpaces = table.Column<int>(type: "int", nullable: false),
                    Year = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CostSummaries", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "CostSummaries");
        }
    }
}
