using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260325105301_NewServiceQuotaMetricsTable")]
    public partial class NewServiceQuotaMetricsTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ServiceQuotaMetrics",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    ComputeType = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    QuotaLimit = table.Column<int>(type: "int", nullable: false),
                    QuotaFree = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceQuotaMetrics", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ServiceQuotaMetrics");
        }
    }
}
