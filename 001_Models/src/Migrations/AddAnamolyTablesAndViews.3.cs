/*
 * Creates SQL Server storage for hourly compute statistics: a table of per-metric bands (mean,
 * lower and upper bound, median absolute deviation, sample count), a wide table of hourly averages
 * and peaks of per-state counts, and a table of one value per metric per hour. Up creates the
 * three tables, then their indexes, then three views in raw SQL that read those tables. The views
 * must come after the tables because they select from them. BundleId, ComputeTypeName and
 * HourOfWeek link all three tables, and WorkspaceId links the metric and aggregate tables even
 * though their column types differ. Down drops the tables and then the views.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class AddAnamolyTablesAndViews : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds one band per bundle, compute type, hour-of-week slot and metric name. The mean
            // is stored in AvgActiveHours whatever the metric is, and the views expose that column
            // as the _Avg value. ComputedAt records when the band was last produced.
            migrationBuilder.CreateTable(
                name: "CohortBands",
                columns: table => new
                {
                    BundleId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    HourOfWeek = table.Column<int>(type: "int", nullable: false),
                    Metric = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    AvgActiveHours = table.Column<double>(type: "float", nullable: false),
                    LowerBound = table.Column<double>(type: "float", nullable: false),
                    UpperBound = table.Column<double>(type: "float", nullable: false),
                    MedianAbsoluteDeviation = table.Column<double>(type: "float", nullable: false),
                    DataPointCount = table.Column<int>(type: "int", nullable: false),
                    ComputedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows only one row per bundle, compute type, hour and
                    // metric, and ComputedAt is not part of it. Storing a second band for the same
                    // four values must update the row that is already there, because inserting it
                    // fails.
                    table.PrimaryKey("PK_CohortBands", x => new { x.BundleId, x.ComputeTypeName, x.HourOfWeek, x.Metric });
                });

            // This table has no uniqueness on its natural columns, so one workspace, bundle,
            // compute type and hour can collect many rows with different ComputedAt values, and
            // the views rank them. WorkspaceId is a string here and a uniqueidentifier in
            // HourlyComputeTypeMetrics. BundleId and ComputeTypeName are nvarchar(max), so they
            // can be compared in joins but cannot be index key columns. ActiveHours maps to SQL
            // time, which only holds values below 24 hours.
            migrationBuilder.CreateTable(
                name: "HourlySessionAggregates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkspaceId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DirectoryId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    BundleId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActiveHours = table.Column<TimeSpan>(type: "time", nullable: false),
                    PeriodWindow = table.Column<int>(type: "int", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HourOfWeek = table.Column<int>(type: "int", nullable: false),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    AvgSessionDurationSeconds = table.Column<double>(type: "float", nullable: false),
                    SessionCount = table.Column<int>(type: "int", nullable: false),
                    AvgDisconnectedCount = table.Column<int>(type: "int", nullable: false),
                    AvgIdleCount = table.Column<int>(type: "int", nullable: false),
                    AvgConnectingCount = table.Column<int>(type: "int", nullable: false),
                    AvgDisconnectingCount = table.Column<int>(type: "int", nullable: false),
                    AvgActiveCount = table.Column<int>(type: "int", nullable: false),
                    AvgStoppedCount = table.Column<int>(type: "int", nullable: false),
                    AvgStoppingCount = table.Column<int>(type: "int", nullable: false),
                    AvgStartingCount = table.Column<int>(type: "int", nullable: false),
                    AvgLoggingOffCount = table.Column<int>(type: "int", nullable: false),
                    AvgLoggingOnCount = table.Column<int>(type: "int", nullable: false),
                    AvgUnassignedCount = table.Column<int>(type: "int", nullable: false),
                    AvgUnhealthyCount = table.Column<int>(type: "int", nullable: false),
                    AvgUpdateRequiredCount = table.Column<int>(type: "int", nullable: false),
                    AvgReservedCount = table.Column<int>(type: "int", nullable: false),
                    AvgUpdatingCount = table.Column<int>(type: "int", nullable: false),
                    AvgRebootingCount = table.Column<int>(type: "int", nullable: false),
                    AvgProvisioningCount = table.Column<int>(type: "int", nullable: false),
                    AvgHibernatedCount = table.Column<int>(type: "int", nullable: false),
                    AvgHibernatingCount = table.Column<int>(type: "int", nullable: false),
                    AvgTerminatingCount = table.Column<int>(type: "int", nullable: false),
                    AvgStartedCount = table.Column<int>(type: "int", nullable: false),
                    ComputedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PeakActiveCount = table.Column<int>(type: "int", nullable: false),
                    PeakStartingCount = table.Column<int>(type: "int", nullable: false),
                    PeakHibernatedCount = table.Column<int>(type: "int", nullable: false),
                    PeakDisconnectedCount = table.Column<int>(type: "int", nullable: false),
                    PeakUnhealthyCount = table.Column<int>(type: "int", nullable: false),
                    PeakTotalCount = table.Column<int>(type: "int", nullable: false),
                    PeakStoppedCount = table.Column<int>(type: "int", nullable: false),
                    PeakPendingCount = table.Column<int>(type: "int", nullable: false),
                    AvgTotalCount = table.Column<int>(type: "int", nullable: false),
                    AvgPendingCount = table.Column<int>(type: "int", nullable: false),
                    AvgBusyCount = table.Column<int>(type: "int", nullable: false),
                    AvgAvailableCount = table.Column<int>(type: "int", nullable: false),
                    PeakBusyCount = table.Column<int>(type: "int", nullable: false),
                    PeakAvailableCount = table.Column<int>(type: "int", nullable: false),
                    PeakSessionsPending = table.Column<int>(type: "int", nullable: false),
                    PeakConcurrentSessions = table.Column<int>(type: "int", nullable: false),
                    AvgSessionsPending = table.Column<double>(type: "float", nullable: false),
                    AvgConcurrentSessions = table.Column<double>(type: "float", nullable: false),
                    PeakSingleSessionUtilized = table.Column<bool>(type: "bit", nullable: false),
                    AvgSingleSessionUtilized = table.Column<double>(type: "float", nullable: false),
                    PeakMultiSessionUtilized = table.Column<bool>(type: "bit", nullable: false),
                    AvgMultiSessionUtilized = table.Column<double>(type: "float", nullable: false),
                    ActiveSingleSession = table.Column<bool>(type: "bit", nullable: false),
                    ActiveMultiSession = table.Column<bool>(type: "bit", nullable: false),
                    PeakAvailableSlots = table.Column<int>(type: "int", nullable: false),
                    AvgAvailableSlots = table.Column<double>(type: "float", nullable: false),
                    ComputeAvailableSlots = table.Column<double>(type: "float", nullable: false),
                    UserAvailableSlots = table.Column<double>(type: "float", nullable: false),
                    AvgPendingSessions = table.Column<double>(type: "float", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key has no database default or identity in this migration, so every
                    // insert must supply the Id itself.
                    table.PrimaryKey("PK_HourlySessionAggregates", x => x.Id);
                });

            // Stores one numeric Value per workspace, bundle, compute type, hour-of-week slot and
            // metric for a period. OverTime is free-form nvarchar(max) text that the views pass
            // through unchanged.
            migrationBuilder.CreateTable(
                name: "HourlyComputeTypeMetrics",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    WorkspaceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BundleId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    PeriodWindow = table.Column<int>(type: "int", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ActiveHours = table.Column<TimeSpan>(type: "time", nullable: false),
                    HourOfWeek = table.Column<int>(type: "int", nullable: false),
                    Metric = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Value = table.Column<double>(type: "float", nullable: false),
                    OverTime = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ComputedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The bigint identity starts at 1 and goes up by 1, so the database assigns Id
                    // and callers leave it unset.
                    table.PrimaryKey("PK_HourlyComputeTypeMetrics", x => x.Id);
                });

            // The index is not unique, and several CohortBands rows share each bundle, compute
            // type and hour triple, one row for each Metric.
            migrationBuilder.CreateIndex(
                name: "IX_CohortBands_BundleId_ComputeTypeName_HourOfWeek",
                table: "CohortBands",
                columns: new[] { "BundleId", "ComputeTypeName", "HourOfWeek" });

            // Indexes ComputedAt on its own so that queries can filter or order bands by when they
            // were produced.
            migrationBuilder.CreateIndex(
                name: "IX_CohortBands_ComputedAt",
                table: "CohortBands",
                column: "ComputedAt");

            // Unique across workspace, bundle, compute type, hour, metric and PeriodStart. A
            // second row for the same period fails to insert even when its ComputedAt differs,
            // while rows with a new PeriodStart are accepted and compete in the views' ranking.
            migrationBuilder.CreateIndex(
                name: "IX_HourlyComputeTypeMetrics_WorkspaceId_BundleId_ComputeTypeName_HourOfWeek_Metric_PeriodStart",
                table: "HourlyComputeTypeMetrics",
                columns: new[] { "WorkspaceId", "BundleId", "ComputeTypeName", "HourOfWeek", "Metric", "PeriodStart" },
                unique: true);

            // Pivots CohortBands from one row per metric into one row with columns for three named
            // metrics. The primary key allows at most one row per metric within each group, so MAX
            // simply takes that row's value, and a metric with no row gives NULL. The grouping
            // includes ComputedAt, so metrics written at different times land in separate rows.
            // For example, AverageActiveCount at T1 and SingleSessionUtilized at T2 give two rows
            // for the same slot, each holding NULLs for the other metric. Metric names other than
            // the three listed do not appear.
            migrationBuilder.Sql(@"
                CREATE OR ALTER VIEW vwLatest_CohortBands AS
                SELECT
                    BundleId,
                    ComputeTypeName,
                    HourOfWeek,
                    ComputedAt,
                    MAX(CASE WHEN Metric = 'AverageActiveCount' THEN AvgActiveHours END) AS AverageActiveCount_Avg,
                    MAX(CASE WHEN Metric = 'AverageActiveCount' THEN LowerBound END) AS AverageActiveCount_Min,
                    MAX(CASE WHEN Metric = 'AverageActiveCount' THEN UpperBound END) AS AverageActiveCount_Max,
                    MAX(CASE WHEN Metric = 'AverageActiveCount' THEN MedianAbsoluteDeviation END) AS AverageActiveCount_MAD,
                    MAX(CASE WHEN Metric = 'SingleSessionUtilized' THEN AvgActiveHours END) AS SingleSessionUtilized_Avg,
                    MAX(CASE WHEN Metric = 'SingleSessionUtilized' THEN LowerBound END) AS SingleSessionUtilized_Min,
                    MAX(CASE WHEN Metric = 'SingleSessionUtilized' THEN UpperBound END) AS SingleSessionUtilized_Max,
                    MAX(CASE WHEN Metric = 'SingleSessionUtilized' THEN MedianAbsoluteDeviation END) AS SingleSessionUtilized_MAD,
                    MAX(CASE WHEN Metric = 'MultiSessionUtilized' THEN AvgActiveHours END) AS MultiSessionUtilized_Avg,
                    MAX(CASE WHEN Metric = 'MultiSessionUtilized' THEN LowerBound END) AS MultiSessionUtilized_Min,
                    MAX(CASE WHEN Metric = 'MultiSessionUtilized' THEN UpperBound END) AS MultiSessionUtilized_Max,
                    MAX(CASE WHEN Metric = 'MultiSessionUtilized' THEN MedianAbsoluteDeviation END) AS MultiSessionUtilized_MAD
                FROM CohortBands
                GROUP BY BundleId, ComputeTypeName, HourOfWeek, ComputedAt;
            ");

            // CREATE OR ALTER lets this step run whether or not the view already exists.
            // ROW_NUMBER numbers the rows in each partition from newest ComputedAt downward, so
            // RowNum = 1 keeps only the latest metric row and the latest aggregate row per key.
            // The LEFT JOIN keeps every latest metric row and fills the aggregate columns with
            // NULL when there is no match. TRY_CONVERT turns a WorkspaceId string that is not a
            // GUID into NULL instead of raising an error, and such aggregate rows never match. The
            // output carries the metric and the aggregate values but not the key columns.
            migrationBuilder.Sql(@"
                CREATE OR ALTER VIEW vwLatest_HourlySessionAggregates AS
                WITH RankedComputeTypeMetrics AS (
                    SELECT
                        WorkspaceId,
                        BundleId,
                        ComputeTypeName,
                        HourOfWeek,
                        Metric,
                        Value,
                        OverTime,
                        ComputedAt,
                        ROW_NUMBER() OVER (
                            PARTITION BY WorkspaceId, BundleId, ComputeTypeName, HourOfWeek, Metric
                            ORDER BY ComputedAt DESC
                        ) AS RowNum
                    FROM HourlyComputeTypeMetrics
                ),
                RankedAggregates AS (
                    SELECT
                        WorkspaceId,
                        BundleId,
                        ComputeTypeName,
                        HourOfWeek,
                        AvgActiveCount,
                        AvgSingleSessionUtilized AS SingleSessionUtilized,
                        AvgMultiSessionUtilized AS MultiSessionUtilized,
                        ComputedAt,
                        ROW_NUMBER() OVER (
                            PARTITION BY WorkspaceId, BundleId, ComputeTypeName, HourOfWeek
                            ORDER BY ComputedAt DESC
                        ) AS RowNum
                    FROM HourlySessionAggregates
                )
                SELECT
                    rm.Metric,
                    rm.Value,
                    rm.OverTime,
                    rm.ComputedAt,
                    ra.AvgActiveCount,
                    ra.SingleSessionUtilized,
                    ra.MultiSessionUtilized
                FROM RankedComputeTypeMetrics rm
                LEFT JOIN RankedAggregates ra ON TRY_CONVERT(uniqueidentifier, ra.WorkspaceId) = rm.WorkspaceId
                    AND ra.BundleId = rm.BundleId
                    AND ra.ComputeTypeName = rm.ComputeTypeName
                    AND ra.HourOfWeek = rm.HourOfWeek
                    AND ra.RowNum = 1
                WHERE rm.RowNum = 1;
            ");

            // Uses plain CREATE VIEW, so this step expects that no view of this name exists yet.
            // It ranks both tables exactly as the previous view does. The aggregate CTE lists
            // every column, but the final SELECT reads only three of them, renaming the two
            // utilization averages. The join condition is the same as before: ra.RowNum = 1 in the
            // ON clause restricts the aggregate side to its newest row, and rm.RowNum = 1 in WHERE
            // restricts the metric side.
            migrationBuilder.Sql(@"
CREATE   VIEW vwLatest_HourlyComputeTypeMetrics AS
WITH RankedComputeTypeMetrics AS (
  SELECT [Id]
      ,[WorkspaceId]
      ,[BundleId]
      ,[ComputeTypeName]
      ,[PeriodWindow]
      ,[PeriodStart]
      ,[PeriodEnd]
      ,[ActiveHours]
      ,[HourOfWeek]
      ,[Metric]
      ,[Value]
      ,[OverTime]
      ,[ComputedAt],
          ROW_NUMBER() OVER (
            PARTITION BY WorkspaceId, BundleId, ComputeTypeName, HourOfWeek, Metric
            ORDER BY ComputedAt DESC
          ) AS RowNum
        FROM HourlyComputeTypeMetrics
),
RankedAggregates AS (
  SELECT [Id]
      ,[WorkspaceId]
      ,[DirectoryId]
      ,[BundleId]
      ,[ActiveHours]
      ,[PeriodWindow]
      ,[PeriodStart]
      ,[PeriodEnd]
      ,[HourOfWeek]
      ,[ComputeTypeName]
      ,[AvgSessionDurationSeconds]
      ,[SessionCount]
      ,[AvgDisconnectedCount]
      ,[AvgIdleCount]
      ,[AvgConnectingCount]
      ,[AvgDisconnectingCount]
      ,[AvgActiveCount]
      ,[AvgStoppedCount]
      ,[AvgStoppingCount]
      ,[AvgStartingCount]
      ,[AvgLoggingOffCount]
      ,[AvgLoggingOnCount]
      ,[AvgUnassignedCount]
      ,[AvgUnhealthyCount]
      ,[AvgUpdateRequiredCount]
      ,[AvgReservedCount]
      ,[AvgUpdatingCount]
      ,[AvgRebootingCount]
      ,[AvgProvisioningCount]
      ,[AvgHibernatedCount]
      ,[AvgHibernatingCount]
      ,[AvgTerminatingCount]
      ,[AvgStartedCount]
      ,[ComputedAt]
      ,[PeakActiveCount]
      ,[PeakStartingCount]
      ,[PeakHibernatedCount]
      ,[PeakDisconnectedCount]
      ,[PeakUnhealthyCount]
      ,[PeakTotalCount]
      ,[PeakStoppedCount]
      ,[PeakPendingCount]
      ,[AvgTotalCount]
      ,[AvgPendingCount]
      ,[AvgBusyCount]
      ,[AvgAvailableCount]
      ,[PeakBusyCount]
      ,[PeakAvailableCount]
      ,[PeakSessionsPending]
      ,[PeakConcurrentSessions]
      ,[AvgSessionsPending]
      ,[AvgConcurrentSessions]
      ,[PeakSingleSessionUtilized]
      ,[AvgSingleSessionUtilized]
      ,[PeakMultiSessionUtilized]
      ,[AvgMultiSessionUtilized]
      ,[ActiveSingleSession]
      ,[ActiveMultiSession]
      ,[PeakAvailableSlots]
      ,[AvgAvailableSlots]
      ,[ComputeAvailableSlots]
      ,[UserAvailableSlots]
      ,[AvgPendingSessions], ROW_NUMBER() OVER (
    PARTITION BY WorkspaceId, BundleId, ComputeTypeName, HourOfWeek
    ORDER BY ComputedAt DESC
  ) AS RowNum
FROM HourlySessionAggregates
)
SELECT
  rm.Metric,
  rm.Value,
  rm.OverTime,
  rm.ComputedAt,
  ra.AvgActiveCount,
  ra.AvgSingleSessionUtilized AS SingleSessionUtilized,
  ra.AvgMultiSessionUtilized AS MultiSessionUtilized
FROM RankedComputeTypeMetrics rm
LEFT JOIN RankedAggregates ra ON TRY_CONVERT(uniqueidentifier, ra.WorkspaceId) = rm.WorkspaceId
  AND ra.BundleId = rm.BundleId
  AND ra.ComputeTypeName = rm.ComputeTypeName
  AND ra.HourOfWeek = rm.HourOfWeek
  AND ra.RowNum = 1
WHERE rm.RowNum = 1;
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its indexes and primary key, so the indexes created in
            // Up need no separate drop.
            migrationBuilder.DropTable(
                name: "CohortBands");

            // HourlySessionAggregates has no foreign keys to or from the other tables, so the
            // order of these three table drops does not matter among themselves.
            migrationBuilder.DropTable(
                name: "HourlySessionAggregates");

            // This is the last table drop, and after it none of the tables the views read still
            // exist.
            migrationBuilder.DropTable(
                name: "HourlyComputeTypeMetrics");

            // IF EXISTS turns this statement into a no-op when the view is missing, so Down can
            // still run after a partial Up.
            migrationBuilder.Sql(@"
                DROP VIEW IF EXISTS vwLatest_HourlyComputeTypeMetrics;
            ");

            // This removes the view that joins the newest metric rows to the newest aggregate
            // rows.
            migrationBuilder.Sql(@"
                DROP VIEW IF EXISTS vwLatest_HourlySessionAggregates;
            ");

            // This removes the pivot over CohortBands, which completes the reversal of every
            // object that Up creates.
            migrationBuilder.Sql(@"
                DROP VIEW IF EXISTS vwLatest_CohortBands;
            ");
        }
    }
}
