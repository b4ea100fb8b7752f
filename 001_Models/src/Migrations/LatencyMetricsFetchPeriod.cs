/*
 * Entity Framework Core migration for WsmContext that adds a nullable integer
 * LatencyFetchIntervalMinutes column to CustomSettings in Up and drops it in Down, so rolling back
 * restores the previous schema.
 */
namespace Models.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Models.Context;

    /// <summary>Latency Fetch Period</summary>
    [DbContext(typeof(WsmContext))]
    [Migration("20251230134137_LatencyMetricsFetchPeriod")]
    public partial class LatencyMetricsFetchPeriod : Migration
    {
        /// <summary>Up</summary>
        /// <param name="migrationBuilder">Migration Builder</param>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to a table that already has rows, and those
            // rows read NULL.
            migrationBuilder.AddColumn<int>
                (
                    name: "LatencyFetchIntervalMinutes",
                    table: "CustomSettings",
                    nullable: true
                );
        }

        /// <summary>Down</summary>
        /// <param name="migrationBuilder">Migration Builder</param>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every interval value stored since Up ran.
            migrationBuilder.DropColumn(name: "LatencyFetchIntervalMinutes", table: "CustomSettings");
        }
    }
}
