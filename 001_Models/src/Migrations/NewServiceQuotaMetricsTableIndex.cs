/*
 * Adds a unique index on the ServiceQuotaMetrics table over Account, Region and ComputeType, and
 * removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260325111855_NewServiceQuotaMetricsTableIndex")]
    public partial class NewServiceQuotaMetricsTableIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The filter leaves out rows where any of the three columns is null, so only fully
            // filled combinations must be unique. Applying this fails if existing rows already
            // repeat such a combination.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceQuotaMetrics_Account_Region_ComputeType",
                table: "ServiceQuotaMetrics",
                columns: new[] { "Account", "Region", "ComputeType" },
                unique: true,
                filter: "[Account] IS NOT NULL AND [Region] IS NOT NULL AND [ComputeType] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match those given in Up, or the index cannot be found to
            // drop.
            migrationBuilder.DropIndex(
                name: "IX_ServiceQuotaMetrics_Account_Region_ComputeType",
                table: "ServiceQuotaMetrics");
        }
    }
}
