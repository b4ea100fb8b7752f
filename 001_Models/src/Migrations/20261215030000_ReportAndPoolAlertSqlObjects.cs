using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <summary>
    /// The SQL objects the code calls: GetLatencyReport (ReportService.GetLatencyReport, the columns
    /// of WorkspaceLatencyReportRowDto) and the pool alert functions (WorkspacesPooledService's
    /// GetPoolAlerts), built from the tables that hold their data. Report columns with no source in
    /// this model come back NULL, or 0 where the row's property cannot hold NULL. A pool alert counts
    /// a user's stats of today, taken on an instance of one of the pool's sessions, whose free share
    /// (volume, memory, processor) is below the threshold percentage, as the pool's volume alerts do.
    /// </summary>
    public partial class ReportAndPoolAlertSqlObjects : Migration
    {
        private static string PoolAlertFunction(string name, string condition) => $@"CREATE OR ALTER FUNCTION dbo.{name} (@PoolId nvarchar(100), @Threshold float)
RETURNS TABLE
AS RETURN
    SELECT s.Username AS UserId, COUNT(*) AS Result
    FROM dbo.Stats s
    WHERE {condition} AND s.Updatetime >= CAST(GETDATE() AS date)
      AND EXISTS (SELECT 1 FROM dbo.WorkspacesPoolSessions ps JOIN dbo.WorkspacePools p ON p.Id = ps.PoolId
                  WHERE p.PoolId = @PoolId AND ps.InstanceId = s.InstanceId AND ps.UserId = s.Username
                    AND CAST(ps.StartTime AS date) = CAST(s.Updatetime AS date))
    GROUP BY s.Username;";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.GetLatencyReport
AS
BEGIN
    SET NOCOUNT ON;
    WITH Samples AS (
        SELECT WorkspaceId, AverageLatencyMs,
               ROW_NUMBER() OVER (PARTITION BY WorkspaceId ORDER BY TimestampUtc DESC) AS Newest,
               MIN(AverageLatencyMs) OVER (PARTITION BY WorkspaceId) AS MinLatencyMs,
               MAX(AverageLatencyMs) OVER (PARTITION BY WorkspaceId) AS MaxLatencyMs,
               AVG(AverageLatencyMs) OVER (PARTITION BY WorkspaceId) AS AverageLatency
        FROM dbo.WorkspaceLatencys
        WHERE WorkspaceId IS NOT NULL)
    SELECT w.WorkSpId AS WorkspaceId, w.Username, CAST(NULL AS nvarchar(400)) AS LatencyIndicator,
           s.AverageLatencyMs AS LatencyMs, s.MinLatencyMs, s.MaxLatencyMs, s.AverageLatency,
           CAST(NULL AS nvarchar(200)) AS LatencyMsDescription, CAST(NULL AS nvarchar(200)) AS MinLatencyMsDescription,
           CAST(NULL AS nvarchar(200)) AS MaxLatencyMsDescription, CAST(NULL AS nvarchar(200)) AS AverageLatencyDescription,
           l.Longitude, l.Latitude, l.GeoPoint.STDistance(r.GeoPoint) / 1000.0 AS DistanceFromRegionKm,
           w.ComputeTypeName, w.Region, w.Account, l.Country, w.DirectoryId AS Directory, w.ErrorMessage AS Error,
           CAST(0 AS bit) AS Enabled, CAST(0 AS bit) AS EnabledMode,
           s.AverageLatency AS InRegionLatency, CAST(NULL AS float) AS LatencyOverhead,
           CAST(0 AS bit) AS OutOfHoursEnabled, CAST(NULL AS nvarchar(50)) AS OutOfHoursChosenIdealRegion,
           CAST(NULL AS nvarchar(50)) AS OutOfHoursLastSwitchSource
    FROM Samples s
    JOIN dbo.DirectoryWorkspaces w ON w.WorkSpId = s.WorkspaceId
    OUTER APPLY (SELECT TOP (1) c.Longitude, c.Latitude, c.Country, c.GeoPoint FROM dbo.LocationCaches c
                 WHERE c.IpAddress = w.LoginIpAddress ORDER BY c.UpdatedDate DESC) l
    OUTER APPLY (SELECT TOP (1) g.GeoPoint FROM dbo.Regions g WHERE g.SystemName = w.Region) r
    WHERE s.Newest = 1;
END");
            migrationBuilder.Sql(PoolAlertFunction("UserDataVolumeThresholdCount",
                "s.UserTotal > 0 AND s.UserAvailable * 100.0 / s.UserTotal < @Threshold"));
            migrationBuilder.Sql(PoolAlertFunction("GetUserMemoryUsageWithThresholdCount",
                "100.0 - s.MemoryInUse < @Threshold"));
            migrationBuilder.Sql(PoolAlertFunction("GetUserProcessorUsageWithThresholdCount",
                "100.0 - s.ProcessorInUse < @Threshold"));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP FUNCTION IF EXISTS dbo.GetUserProcessorUsageWithThresholdCount;");
            migrationBuilder.Sql("DROP FUNCTION IF EXISTS dbo.GetUserMemoryUsageWithThresholdCount;");
            migrationBuilder.Sql("DROP FUNCTION IF EXISTS dbo.UserDataVolumeThresholdCount;");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.GetLatencyReport;");
        }
    }
}
