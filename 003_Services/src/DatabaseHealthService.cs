/*
 * Builds two reports about the application's SQL Server database, optionally adding Amazon RDS and
 * CloudWatch data. GetHealthAsync creates a fresh context and first tests connecting and a trivial
 * query. It then reads database state, transaction log usage through three fallbacks, data file
 * usage and blocking, folding each finding into a Healthy, Degraded or Unhealthy status plus a
 * list of issue strings. When a stored instance identifier exists, it appends RDS storage figures
 * and the last day of RDS events. GetDiagnosticsAsync reports fragmented indexes and recent
 * deadlocks from the system_health ring buffer, caching the result per server and database and
 * running one diagnostics query set at a time through a process-wide semaphore. All SQL runs on
 * the single connection of a context that each public method disposes in its finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Amazon.RDS;
using Amazon.RDS.Model;
using Models.Context;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Dto;
using Services.Interfaces;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Microsoft.Extensions.Caching.Memory;


namespace Services
{
    /// <summary>
    /// Keeps no per-call state in fields besides the shared cache and gate; each public call builds
    /// and disposes its own context, so concurrent calls never share a connection.
    /// </summary>
    public  sealed class DatabaseHealthService : IDatabaseHealthService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonRDS _rds;
        private readonly IAmazonCloudWatch _cloudWatch;
        ILoggingService _loggingService;
        private readonly IMemoryCache _cache;
        /// <summary>
        /// Static, so it serializes diagnostics across every instance of this service in the
        /// process, not per instance or per database; a count of one lets a single diagnostics run
        /// proceed at a time.
        /// </summary>
        private static readonly SemaphoreSlim DiagnosticsGate = new SemaphoreSlim(1, 1);

        public DatabaseHealthService(IDbContextFactory<WsmContext> contextFactory, IAmazonRDS rds, IAmazonCloudWatch cloudWatch, ILoggingService loggingService, IMemoryCache cache)
        {
            _contextFactory = contextFactory;
            _rds = rds;
            _cloudWatch = cloudWatch;
            _loggingService = loggingService;
            _cache = cache;
        }

        /// <summary>
        /// Asks RDS for events about one DB instance within the last lastMinutes minutes and
        /// returns them newest first. Any failure is logged and yields an empty list, so a caller
        /// cannot tell an error from a quiet period.
        /// </summary>
        public async Task<List<RdsRecentEventDto>> GetRecentEventsAsync(
            string dbInstanceIdentifier,
            int lastMinutes,
            CancellationToken ct = default)
        {
            try
            {
                var response = await _rds.DescribeEventsAsync(
                    new DescribeEventsRequest
                    {
                        SourceIdentifier = dbInstanceIdentifier,
                        SourceType = SourceType.DbInstance,
                        Duration = lastMinutes
                    },
                    ct);

                // Events without a date sort to the end, yet are stamped with the current UTC
                // time. Categories are joined with ", ", so ["backup","notification"] becomes
                // "backup, notification", and a null list becomes an empty string.
                return response.Events
                    .OrderByDescending(e => e.Date)
                    .Select(e => new RdsRecentEventDto
                    {
                        EventTimeUtc = e.Date?.ToUniversalTime() ?? DateTime.UtcNow,
                        Message = e.Message ?? string.Empty,
                        Category = string.Join(", ", e.EventCategories ?? new())
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error Database Health", nameof(DatabaseHealthService), nameof(GetRecentEventsAsync), LoggingSeverity.Error, ex);
                return new List<RdsRecentEventDto>();
            }
        }

        public async Task<DatabaseHealthReport> GetHealthAsync(CancellationToken ct = default)
        {
            // Created here and disposed in the outer finally, so every probe below shares this
            // context's one connection and must finish with its reader before the next probe
            // starts.
            var db = await _contextFactory.CreateDbContextAsync(ct);
            try
            {
                var issues = new List<string>();
                // Status only moves away from Healthy: the rules below set Unhealthy or call
                // DowngradeStatus, and nothing ever sets Healthy again.
                var status = "Healthy";
                // This runs before the connection test. An exception here is logged and leaves the
                // identifier empty, so the connection test still produces its report. An
                // empty result skips the RDS checks at the end.
                var rdsInstanceIdentifier = string.Empty;
                try
                {
                    rdsInstanceIdentifier = await GetRdsInstanceIdentifierAsync(db, ct);
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Error Database Health", nameof(DatabaseHealthService), nameof(GetHealthAsync), LoggingSeverity.Error, ex);
                }

                // 1) Connection test
                bool canConnect;
                try
                {
                    // Opens the context's connection and leaves it open; the helpers open it only
                    // when it is closed, so they reuse this one. A failure here returns an
                    // Unhealthy report at once and skips every later check, including RDS.
                    var conn = db.Database.GetDbConnection();
                    if (conn.State != ConnectionState.Open)
                        await conn.OpenAsync(ct);

                    canConnect = true;
                    // 2) Query test
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Error Database Health 79", nameof(DatabaseHealthService), nameof(GetHealthAsync), LoggingSeverity.Error, ex);
                    return new DatabaseHealthReport
                    {
                        DatabaseName = SafeDbName(db),
                        CanConnect = false,
                        CanQuery = false,
                        Status = "Unhealthy",
                        Issues = new() { "Cannot connect: " + ex.Message }
                    };
                }

                bool canQuery;
                try
                {
                    // ExecuteScalarIntAsync passes the result to Convert.ToInt32, so a null scalar
                    // becomes 0 and marks canQuery false without an exception; only a thrown
                    // exception returns early.
                    var one = await ExecuteScalarIntAsync(db, "SELECT 1", ct);
                    canQuery = one == 1;
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Error Database Health 185", nameof(DatabaseHealthService), nameof(GetHealthAsync), LoggingSeverity.Error, ex);
                    return new DatabaseHealthReport
                    {
                        DatabaseName = SafeDbName(db),
                        CanConnect = canConnect,
                        CanQuery = false,
                        Status = "Unhealthy",
                        Issues = new() { "Cannot execute query: " + ex.Message }
                    };
                }

                // 3) DB status
                string? state = null, recovery = null, logReuseWait = null;
                try
                {
                    // Reads the row for the current database. If no row comes back, state,
                    // recovery and log reuse wait stay null, which the status rules treat as no
                    // finding; a failure is logged and listed as an issue, but the report
                    // continues.
                    await using var reader = await ExecuteReaderAsync(db, @"
SELECT
    d.state_desc,
    d.recovery_model_desc,
    d.log_reuse_wait_desc
FROM sys.databases d
WHERE d.name = DB_NAME();", ct);

                    if (await reader.ReadAsync(ct))
                    {
                        state = reader.GetString(reader.GetOrdinal("state_desc"));
                        recovery = reader.GetString(reader.GetOrdinal("recovery_model_desc"));
                        logReuseWait = reader.GetString(reader.GetOrdinal("log_reuse_wait_desc"));
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Error Database Health 148", nameof(DatabaseHealthService), nameof(GetHealthAsync), LoggingSeverity.Error, ex);
                    issues.Add("Could not read sys.databases: " + ex.Message);
                }

                // 4) Transaction log usage (best effort)
                decimal? logUsedPct = null;
                decimal? logTotalMb = null;

                // 4A) sys.dm_db_log_space_usage
                var dmv = await TryGetLogUsageFromDmvAsync(db, ct);
                if (dmv.HasValue)
                {
                    logTotalMb = dmv.Value.totalMb;
                    logUsedPct = dmv.Value.usedPct;
                }

                // 4B) DBCC SQLPERF(LOGSPACE) fallback
                if (!logUsedPct.HasValue)
                {
                    var dbcc = await TryGetLogUsageFromDbccAsync(db, ct);
                    if (dbcc.HasValue)
                    {
                        logTotalMb = dbcc.Value.totalMb;
                        logUsedPct = dbcc.Value.usedPct;
                    }
                }

                // 4C) sys.database_files fallback
                if (!logUsedPct.HasValue)
                {
                    var files = await TryGetLogUsageFromFilesAsync(db, ct);
                    if (files.HasValue)
                    {
                        logTotalMb = files.Value.totalMb;
                        logUsedPct = files.Value.usedPct;
                    }
                }

                if (!logUsedPct.HasValue)
                    issues.Add("Log usage unavailable.");

                // 5) Status decisions
                if (!string.IsNullOrWhiteSpace(state) && !state.Equals("ONLINE", StringComparison.OrdinalIgnoreCase))
                {
                    status = "Unhealthy";
                    issues.Add("Database state is " + state + ".");
                }

                if (logUsedPct.HasValue)
                {
                    // At 90 or more the status is forced to Unhealthy; from 75 up to under 90 it
                    // is downgraded; below 75 nothing is added. For example, 82.4 gives Degraded
                    // and "Transaction log is 82.4% used."
                    if (logUsedPct.Value >= 90m)
                    {
                        status = "Unhealthy";
                        issues.Add($"Transaction log is {logUsedPct.Value:0.0}% used.");
                    }
                    else if (logUsedPct.Value >= 75m)
                    {
                        status = DowngradeStatus(status);
                        issues.Add($"Transaction log is {logUsedPct.Value:0.0}% used.");
                    }
                }

                // Applies the same thresholds again when the log waits on a log backup, adding a
                // second issue: at 82.4 with LOG_BACKUP the status stays Degraded, but both
                // messages are listed. Without a known percent this block is skipped even when the
                // wait is LOG_BACKUP.
                if (!string.IsNullOrWhiteSpace(logReuseWait) &&
                    logReuseWait.Equals("LOG_BACKUP", StringComparison.OrdinalIgnoreCase) && logUsedPct.HasValue)
                {
                    if (logUsedPct.Value >= 90m)
                    {
                        status = "Unhealthy";
                        issues.Add("Log reuse wait is LOG_BACKUP while log usage is critical.");
                    }
                    else if (logUsedPct.Value >= 75m)
                    {
                        status = DowngradeStatus(status);
                        issues.Add("Log reuse wait is LOG_BACKUP while log usage is elevated.");
                    }
                }

                // Built before the data usage, blocking and RDS steps because
                // TryGetRdsStorageHealthAsync reads the data file figures from this object. Issues
                // points at the same list, but Status holds the string as it is now, so later
                // downgrades must be written back at the end.
                var report = new DatabaseHealthReport
                {
                    DatabaseName = SafeDbName(db),
                    CanConnect = canConnect,
                    CanQuery = canQuery,
                    State = state,
                    RecoveryModel = recovery,
                    LogReuseWait = logReuseWait,
                    LogUsedPercent = logUsedPct,
                    LogTotalMb = logTotalMb,
                    Status = status,
                    Issues = issues
                };

                // These figures must be stored on the report before the RDS storage call below,
                // which converts them to GB; moving that call above this step would leave its SQL
                // figures null.
                var dataUsage = await TryGetDataFileUsageAsync(db, ct);
                if (dataUsage.HasValue)
                {
                    report.DataAllocatedMb = dataUsage.Value.allocatedMb;
                    report.DataUsedMb = dataUsage.Value.usedMb;
                    report.DataFreeMb = dataUsage.Value.freeMb;
                    report.DataUsedPercent = dataUsage.Value.usedPct;
                }

                var blocking = await TryGetBlockingAsync(db, ct);
                if (blocking.HasValue)
                {
                    report.BlockedRequestCount = blocking.Value.blocked;
                    report.BlockingSessionCount = blocking.Value.blockers;
                    report.MaxWaitSeconds = blocking.Value.maxWaitSeconds;
                    report.HasLockWaits = blocking.Value.hasLockWaits;

                    // Two blocked requests with a longest wait of 45 s take the first branch. Two
                    // blocked requests waiting 10 s, with some request on an LCK_M_ wait, take the
                    // second. Lock waits with nothing blocked add nothing. Blocking only
                    // downgrades and never forces Unhealthy.
                    if (blocking.Value.blocked > 0 && blocking.Value.maxWaitSeconds >= 30)
                    {
                        status = DowngradeStatus(status);
                        issues.Add($"Blocking detected: {blocking.Value.blocked} blocked request(s), max wait {blocking.Value.maxWaitSeconds}s.");
                    }
                    else if (blocking.Value.hasLockWaits && blocking.Value.blocked > 0)
                    {
                        status = DowngradeStatus(status);
                        issues.Add($"Lock waits detected. Blocked requests: {blocking.Value.blocked}.");
                    }
                }

                // Both RDS calls run only when the settings hold a non-blank identifier; 1440
                // minutes asks for the past 24 hours of events.
                if (!string.IsNullOrWhiteSpace(rdsInstanceIdentifier))
                {
                    report.RdsStorage = await TryGetRdsStorageHealthAsync(rdsInstanceIdentifier, report, ct);
                    report.RdsRecentEvents = await TryGetRdsRecentEventsQuietAsync(rdsInstanceIdentifier, 1440, ct);
                }

                // Status must be reassigned because the blocking step may have downgraded it after
                // the report was built; Issues is the same list either way.
                report.Status = status;
                report.Issues = issues;
                return report;
            }
            finally
            {
                // Runs on every exit path, including the early Unhealthy returns, so the
                // connection opened above is released with the context.
                if (db is not null)
                    await db.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns the first CustomSettings row's RdsDatabaseName, trimmed, which GetHealthAsync
        /// uses as the RDS instance identifier. A missing row or a blank value gives an empty
        /// string, which turns off the RDS checks.
        /// </summary>
        private static async Task<string> GetRdsInstanceIdentifierAsync(
            WsmContext db,
            CancellationToken ct)
        {
            var settings = await db.CustomSettings.FirstOrDefaultAsync(ct);

            if (settings is null)
                return string.Empty;

            return string.IsNullOrWhiteSpace(settings.RdsDatabaseName)
                ? string.Empty
                : settings.RdsDatabaseName.Trim();
        }

        /// <summary>
        /// Combines the RDS instance description, the latest FreeStorageSpace metric and the SQL
        /// data file figures already on report. Any failure, including an unknown identifier, is
        /// logged and returns null, so the health report simply lacks RDS storage.
        /// </summary>
        private async Task<RdsStorageHealthDto?> TryGetRdsStorageHealthAsync(
            string dbInstanceIdentifier,
            DatabaseHealthReport report,
            CancellationToken ct)
        {
            try
            {
                var request = new DescribeDBInstancesRequest
                {
                    DBInstanceIdentifier = dbInstanceIdentifier
                };

                var response = await _rds.DescribeDBInstancesAsync(request, ct);

                var instance = response.DBInstances.FirstOrDefault();
                if (instance is null)
                    return null;

                // Example: AllocatedStorage 100 with 20 GB free gives 80 GB used and 80%. A
                // MaxAllocatedStorage of 200 gives 100 GB of headroom and reports autoscaling
                // enabled; a value of zero or less leaves both the maximum and the headroom null.
                var allocatedGb = Convert.ToDecimal(instance.AllocatedStorage);

                decimal? maxAllocatedGb =
                    instance.MaxAllocatedStorage > 0
                        ? Convert.ToDecimal(instance.MaxAllocatedStorage)
                        : null;

                var freeStorageGb = await TryGetLatestRdsMetricGbAsync(
                    dbInstanceIdentifier,
                    "FreeStorageSpace",
                    ct);

                // Clamped at zero when the free figure exceeds the allocated size. With no metric,
                // used storage and its percent both stay null, as does the percent when allocated
                // is zero.
                decimal? usedStorageGb =
                    freeStorageGb.HasValue
                        ? Math.Max(0, allocatedGb - freeStorageGb.Value)
                        : null;

                decimal? usedStoragePercent =
                    usedStorageGb.HasValue && allocatedGb > 0
                        ? ClampPercent((usedStorageGb.Value / allocatedGb) * 100m)
                        : null;

                var rdsStorageHealth = new RdsStorageHealthDto
                {
                    DbInstanceIdentifier = instance.DBInstanceIdentifier,
                    DbInstanceClass = instance.DBInstanceClass,
                    Engine = instance.Engine,
                    DbInstanceStatus = instance.DBInstanceStatus,

                    AllocatedStorageGb = allocatedGb,
                    MaxAllocatedStorageGb = maxAllocatedGb,
                    StorageAutoscalingEnabled = maxAllocatedGb.HasValue && maxAllocatedGb.Value > allocatedGb,

                    FreeStorageGb = freeStorageGb,
                    UsedStorageGb = usedStorageGb,
                    UsedStoragePercent = usedStoragePercent,

                    RemainingAllocatedStorageGb = freeStorageGb,
                    RemainingAutoscaleHeadroomGb =
                        maxAllocatedGb.HasValue
                            ? Math.Max(0, maxAllocatedGb.Value - allocatedGb)
                            : null,

                    SqlAllocatedGb = report.DataAllocatedMb.HasValue
                        ? report.DataAllocatedMb.Value / 1024m
                        : null,

                    SqlUsedGb = report.DataUsedMb.HasValue
                        ? report.DataUsedMb.Value / 1024m
                        : null,

                    SqlFreeGb = report.DataFreeMb.HasValue
                        ? report.DataFreeMb.Value / 1024m
                        : null,

                    StorageType = instance.StorageType,
                    Iops = instance.Iops,
                    StorageThroughput = instance.StorageThroughput
                };

                return rdsStorageHealth;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error Database Health", nameof(DatabaseHealthService), nameof(TryGetRdsStorageHealthAsync), LoggingSeverity.Error, ex);
                return null;
            }
        }

        /// <summary>
        /// Wraps GetRecentEventsAsync, which already catches and logs its own failures, so this
        /// catch only sees exceptions raised outside that method's try.
        /// </summary>
        private async Task<List<RdsRecentEventDto>?> TryGetRdsRecentEventsQuietAsync(
            string dbInstanceIdentifier,
            int lastMinutes,
            CancellationToken ct)
        {
            try
            {
                return await GetRecentEventsAsync(dbInstanceIdentifier, lastMinutes, ct);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error Database Health", nameof(DatabaseHealthService), nameof(TryGetRdsRecentEventsQuietAsync), LoggingSeverity.Error, ex);
                return new List<RdsRecentEventDto>();
            }
        }

        /// <summary>
        /// Requests five-minute averages over the last 30 minutes, up to six datapoints, and keeps
        /// the newest. An empty result or a failure gives null.
        /// </summary>
        private async Task<decimal?> TryGetLatestRdsMetricGbAsync(
            string dbInstanceIdentifier,
            string metricName,
            CancellationToken ct)
        {
            try
            {
                var endTime = DateTime.UtcNow;
                var startTime = endTime.AddMinutes(-30);

                var response = await _cloudWatch.GetMetricStatisticsAsync(
                    new GetMetricStatisticsRequest
                    {
                        Namespace = "AWS/RDS",
                        MetricName = metricName,
                        StartTime = startTime,
                        EndTime = endTime,
                        Period = 300,
                        Statistics = new List<string> { "Average" },
                        Dimensions = new List<Dimension>
                        {
                            new Dimension
                            {
                                Name = "DBInstanceIdentifier",
                                Value = dbInstanceIdentifier
                            }
                        }
                    },
                    ct);

                var datapoint = response.Datapoints
                    .OrderByDescending(x => x.Timestamp)
                    .FirstOrDefault();

                if (datapoint?.Average is null)
                    return null;

                // The metric is in bytes, and three divisions by 1024 give GB: 21474836480 becomes
                // 20.
                return Convert.ToDecimal(datapoint.Average.Value) / 1024m / 1024m / 1024m;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error Database Health", nameof(DatabaseHealthService), nameof(TryGetLatestRdsMetricGbAsync), LoggingSeverity.Error, ex);
                return null;
            }
        }

        /// <summary>
        /// Opens the shared connection only if it is closed and disposes the command afterwards;
        /// the scalar must be convertible to int, and a null result converts to 0.
        /// </summary>
        private static async Task<int> ExecuteScalarIntAsync(DbContext db, string sql, CancellationToken ct)
        {
            var conn = db.Database.GetDbConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandType = System.Data.CommandType.Text;

            if (cmd.Connection!.State != ConnectionState.Open)
                await cmd.Connection.OpenAsync(ct);

            var result = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Returns an open reader on the context's single connection. Each caller disposes it
        /// before issuing the next command, because the probes run one after another on that
        /// connection.
        /// </summary>
        private static async Task<DbDataReader> ExecuteReaderAsync(DbContext db, string sql, CancellationToken ct)
        {
            var conn = db.Database.GetDbConnection();
            var cmd = conn.CreateCommand(); // no await using because reader needs it
            cmd.CommandText = sql;
            cmd.CommandType = System.Data.CommandType.Text;

            if (cmd.Connection!.State != ConnectionState.Open)
                await cmd.Connection.OpenAsync(ct);

            return await cmd.ExecuteReaderAsync(ct);
        }

        /// <summary>
        /// Counts requests in the current database other than this session's own. blocked is the
        /// number with a nonzero blocking_session_id, blockers is the distinct blocking sessions,
        /// and max wait is in whole seconds, with milliseconds integer-divided so 1999 becomes 1.
        /// hasLockWaits is true when any request waits on an LCK_M_ type. Any exception is
        /// swallowed without logging and returns null, leaving the blocking fields unset.
        /// </summary>
        private static async Task<(int blocked, int blockers, int maxWaitSeconds, bool hasLockWaits)?> TryGetBlockingAsync(
            DbContext db,
            CancellationToken ct)
        {
            try
            {
                await using var reader = await ExecuteReaderAsync(db, @"
SELECT
    blocked = ISNULL(SUM(CASE WHEN r.blocking_session_id <> 0 THEN 1 ELSE 0 END), 0),
    blockers = COUNT(DISTINCT NULLIF(r.blocking_session_id, 0)),
    max_wait_seconds = ISNULL(MAX(CASE WHEN r.wait_time > 0 THEN r.wait_time / 1000 ELSE 0 END), 0),
    has_lock_waits = CASE WHEN ISNULL(SUM(CASE WHEN r.wait_type LIKE 'LCK_M_%' THEN 1 ELSE 0 END), 0) > 0 THEN 1 ELSE 0 END
FROM sys.dm_exec_requests r
WHERE r.session_id <> @@SPID
  AND r.database_id = DB_ID();", ct);

                if (!await reader.ReadAsync(ct))
                    return null;

                return (
                    Convert.ToInt32(reader.GetValue(0)),
                    Convert.ToInt32(reader.GetValue(1)),
                    Convert.ToInt32(reader.GetValue(2)),
                    Convert.ToInt32(reader.GetValue(3)) == 1
                );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The check reader lives in its own block so it is disposed before the second query runs
        /// on the same connection. Any exception, including a missing DMV, returns null, which
        /// moves GetHealthAsync on to the DBCC fallback.
        /// </summary>
        private static async Task<(decimal totalMb, decimal usedPct)?> TryGetLogUsageFromDmvAsync(DbContext db, CancellationToken ct)
        {
            try
            {
                // Some servers may not expose these columns.
                await using (var checkReader = await ExecuteReaderAsync(db, @"
SELECT c.name
FROM sys.all_columns c
JOIN sys.all_objects o ON o.object_id = c.object_id
WHERE o.name = 'dm_db_log_space_usage'
  AND SCHEMA_NAME(o.schema_id) = 'sys';", ct))
                {
                    var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    while (await checkReader.ReadAsync(ct))
                        cols.Add(checkReader.GetString(0));

                    // If either column is absent, the DMV query is not attempted at all.
                    if (!cols.Contains("total_log_size_mb") || !cols.Contains("used_log_space_in_percent"))
                        return null;
                }

                await using var reader = await ExecuteReaderAsync(db, @"
SELECT
    total_log_size_mb,
    used_log_space_in_percent
FROM sys.dm_db_log_space_usage;", ct);

                if (!await reader.ReadAsync(ct))
                    return null;

                var totalMb = Convert.ToDecimal(reader.GetValue(0));
                var usedPct = Convert.ToDecimal(reader.GetValue(1));
                return (totalMb, usedPct);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Captures the DBCC SQLPERF(LOGSPACE) output in a temp table and returns only the current
        /// database's row. A permission error or a missing row returns null, which moves
        /// GetHealthAsync on to the file-based fallback.
        /// </summary>
        private static async Task<(decimal totalMb, decimal usedPct)?> TryGetLogUsageFromDbccAsync(DbContext db, CancellationToken ct)
        {
            try
            {
                await using var reader = await ExecuteReaderAsync(db, @"
CREATE TABLE #logspace
(
    DatabaseName sysname,
    LogSizeMB float,
    LogSpaceUsedPercent float,
    Status int
);

INSERT INTO #logspace
EXEC('DBCC SQLPERF(LOGSPACE) WITH NO_INFOMSGS');

SELECT
    LogSizeMB,
    LogSpaceUsedPercent
FROM #logspace
WHERE DatabaseName = DB_NAME();", ct);

                if (!await reader.ReadAsync(ct))
                    return null;

                // The temp table declares both columns as float, so they are read as doubles and
                // converted to decimal.
                var totalMb = Convert.ToDecimal(reader.GetDouble(0));
                var usedPct = Convert.ToDecimal(reader.GetDouble(1));
                return (totalMb, usedPct);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// sys.database_files sizes are 8 KB pages, so pages times 8 divided by 1024 gives MB. Only
        /// the first LOG row is read, so with several log files only one is measured.
        /// </summary>
        private static async Task<(decimal totalMb, decimal usedPct)?> TryGetLogUsageFromFilesAsync(DbContext db, CancellationToken ct)
        {
            try
            {
                await using var reader = await ExecuteReaderAsync(db, @"
SELECT
    CAST((df.size * 8.0) / 1024.0 AS decimal(18,2)) AS TotalMb,
    CAST((FILEPROPERTY(df.name, 'SpaceUsed') * 8.0) / 1024.0 AS decimal(18,2)) AS UsedMb
FROM sys.database_files df
WHERE df.type_desc = 'LOG';", ct);

                if (!await reader.ReadAsync(ct))
                    return null;

                var totalMb = reader.GetDecimal(0);
                var usedMb = reader.GetDecimal(1);
                // Example: 12800 pages give 100 MB, and 3200 used pages give 25 MB, so 25%. A zero
                // total yields 0% instead of dividing by zero.
                var usedPct = totalMb > 0 ? ClampPercent((usedMb / totalMb) * 100m) : 0m;

                return (totalMb, usedPct);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sums every ROWS file. When there are none, SUM returns NULL, GetDecimal throws, and the
        /// catch returns null.
        /// </summary>
        private static async Task<(decimal allocatedMb, decimal usedMb, decimal freeMb, decimal usedPct)?> TryGetDataFileUsageAsync(
            DbContext db,
            CancellationToken ct)
        {
            try
            {
                await using var reader = await ExecuteReaderAsync(db, @"
SELECT
    CAST(SUM(df.size) * 8.0 / 1024.0 AS decimal(18,2)) AS AllocatedMb,
    CAST(SUM(FILEPROPERTY(df.name, 'SpaceUsed')) * 8.0 / 1024.0 AS decimal(18,2)) AS UsedMb
FROM sys.database_files df
WHERE df.type_desc = 'ROWS';", ct);

                if (!await reader.ReadAsync(ct))
                    return null;

                var allocatedMb = reader.GetDecimal(0);
                var usedMb = reader.GetDecimal(1);
                // Example: 2048 MB allocated and 1536 MB used give 512 MB free and 75%; free is
                // clamped at zero, and a zero allocation gives 0%.
                var freeMb = Math.Max(0m, allocatedMb - usedMb);
                var usedPct = allocatedMb > 0 ? ClampPercent((usedMb / allocatedMb) * 100m) : 0m;

                return (allocatedMb, usedMb, freeMb, usedPct);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses whatever the connection reports as its database; "Unknown" appears only when that
        /// is null.
        /// </summary>
        private static string SafeDbName(DbContext db)
        {
            var conn = db.Database.GetDbConnection();
            return conn.Database ?? "Unknown";
        }

        /// <summary>
        /// The comparison ignores case, and any other input, including Healthy, becomes Degraded.
        /// </summary>
        private static string DowngradeStatus(string current)
        {
            // If already unhealthy, keep unhealthy; otherwise degrade.
            return current.Equals("Unhealthy", StringComparison.OrdinalIgnoreCase) ? "Unhealthy" : "Degraded";
        }

        /// <summary>
        /// Bounds derived percentages to 0..100, so 104.2 becomes 100 and -3 becomes 0.
        /// </summary>
        private static decimal ClampPercent(decimal value)
        {
            if (value < 0m) return 0m;
            if (value > 100m) return 100m;
            return value;
        }
        public async Task<DatabaseDiagnosticsReport> GetDiagnosticsAsync(
            CancellationToken ct = default)
        {
            var db = await _contextFactory.CreateDbContextAsync(ct);

            try
            {
                var connection = db.Database.GetDbConnection();
                // Built from the connection's server and database, so each database is cached
                // separately, and repeat calls within the expiry return the same report object.
                var cacheKey =
                    $"DatabaseHealth.Diagnostics:{connection.DataSource}:{connection.Database}";

                // The first check lets cache hits return without waiting on the gate. The second,
                // after WaitAsync, picks up a report stored by whichever call held the gate
                // meanwhile.
                if (_cache.TryGetValue(cacheKey, out DatabaseDiagnosticsReport? cachedReport)
                    && cachedReport is not null)
                {
                    return cachedReport;
                }

                await DiagnosticsGate.WaitAsync(ct);

                try
                {
                    if (_cache.TryGetValue(cacheKey, out cachedReport)
                        && cachedReport is not null)
                    {
                        return cachedReport;
                    }

                    var report = new DatabaseDiagnosticsReport();

                    try
                    {
                        // Opened unconditionally because the context is new. A connection failure
                        // returns a report with both notes set and caches nothing, so the next
                        // call retries at once; the gate is still released by the finally below.
                        await connection.OpenAsync(ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        report.FragmentationNote = "Cannot connect to the application database.";
                        report.DeadlockNote = report.FragmentationNote;
                        return report;
                    }

                    try
                    {
                        await using var command = connection.CreateCommand();
                        command.CommandTimeout = 30;
                        // Scans leaf-level in-row data in LIMITED mode for enabled clustered and
                        // nonclustered indexes on user, non-memory-optimized tables above 30%
                        // fragmentation, worst first and then largest.
                        command.CommandText = @"SELECT s.name, t.name, i.name, p.partition_number,
       p.page_count, p.avg_fragmentation_in_percent
FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') p
JOIN sys.tables t ON t.object_id = p.object_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
WHERE t.is_ms_shipped = 0 AND t.is_memory_optimized = 0
  AND i.type IN (1,2) AND i.is_disabled = 0 AND i.is_hypothetical = 0
  AND p.index_level = 0 AND p.alloc_unit_type_desc = 'IN_ROW_DATA'
  AND p.avg_fragmentation_in_percent > 30
ORDER BY p.avg_fragmentation_in_percent DESC, p.page_count DESC;";

                        await using var reader = await command.ExecuteReaderAsync(ct);

                        while (await reader.ReadAsync(ct))
                        {
                            report.FragmentedIndexes.Add(new FragmentedIndexDto
                            {
                                SchemaName = reader.GetString(0),
                                TableName = reader.GetString(1),
                                IndexName = reader.GetString(2),
                                PartitionNumber = reader.GetInt32(3),
                                PageCount = reader.GetInt64(4),
                                FragmentationPercent = reader.GetDouble(5)
                            });
                        }

                        // Set only after every row is read; on failure the partly filled list is
                        // cleared, so the report never shows a partial fragmentation list.
                        report.FragmentationAvailable = true;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        report.FragmentedIndexes.Clear();
                        report.FragmentationNote = DiagnosticFailure(ex);
                    }

                    try
                    {
                        await using (var command = connection.CreateCommand())
                        {
                            command.CommandTimeout = 15;
                            // Picks the permission name from the server's major version, then
                            // returns the login, that name, whether it is held, and the
                            // read-committed-snapshot flag. A null permission result counts as 0,
                            // so it is treated as missing.
                            command.CommandText = @"DECLARE @RequiredPermission sysname =
    CASE WHEN CONVERT(int, SERVERPROPERTY('ProductMajorVersion')) >= 16
         THEN N'VIEW SERVER PERFORMANCE STATE' ELSE N'VIEW SERVER STATE' END;
SELECT SUSER_SNAME(), @RequiredPermission,
       ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, @RequiredPermission), 0),
       is_read_committed_snapshot_on
FROM sys.databases WHERE database_id = DB_ID();";

                            await using var reader = await command.ExecuteReaderAsync(ct);
                            if (!await reader.ReadAsync(ct))
                                throw new InvalidOperationException("Database permission details unavailable.");

                            report.DiagnosticLogin = reader.GetString(0);
                            report.RequiredDeadlockPermission = reader.GetString(1);
                            report.DeadlockPermissionMissing = reader.GetInt32(2) != 1;
                            report.ReadCommittedSnapshotEnabled = reader.GetBoolean(3);
                        }

                        // When the permission is missing, the ring buffer query is skipped and
                        // DeadlocksAvailable stays false, so the report is cached for one minute.
                        if (report.DeadlockPermissionMissing)
                        {
                            report.DeadlockNote =
                                "Deadlock report skipped: this WSM database connection does not have the server-level permission needed to read system_health. Collect the report in SQL Server Management Studio using the instructions below.";
                        }
                        else
                        {
                            await using var command = connection.CreateCommand();
                            command.CommandTimeout = 15;

                            // Parse only the current database's deadlock processes.
                            command.CommandText = @"DECLARE @DbId int = DB_ID(), @Buffer xml;
SELECT @Buffer = TRY_CAST(t.target_data AS xml)
FROM sys.dm_xe_sessions s
JOIN sys.dm_xe_session_targets t ON t.event_session_address = s.address
WHERE s.name = N'system_health' AND t.target_name = N'ring_buffer';
SELECT CONVERT(bit, CASE WHEN @Buffer IS NULL THEN 0 ELSE 1 END) AS Available,
       ISNULL(@Buffer.value('(/RingBufferTarget/@truncated)[1]', 'int'), 0) AS Truncated,
       is_read_committed_snapshot_on
FROM sys.databases WHERE database_id = @DbId;
SELECT TOP (50)
       e.n.value('(@timestamp)[1]', 'datetime2') AS EventTimeUTC,
       CONVERT(nvarchar(max), e.n.query('(data/value/deadlock)[1]')) AS DeadlockGraph
FROM @Buffer.nodes('/RingBufferTarget/event[@name=""xml_deadlock_report""]') e(n)
WHERE e.n.exist('data/value/deadlock/process-list/process[@currentdb=sql:variable(""@DbId"")]') = 1
ORDER BY EventTimeUTC DESC;";

                            await using var reader = await command.ExecuteReaderAsync(ct);
                            if (await reader.ReadAsync(ct))
                            {
                                report.DeadlocksAvailable = reader.GetBoolean(0);
                                report.RingBufferTruncated = reader.GetInt32(1) != 0;
                                report.ReadCommittedSnapshotEnabled = reader.GetBoolean(2);
                            }

                            // A null buffer gives Available 0 and this note; the second result set
                            // then has no rows, so no deadlocks are added.
                            if (!report.DeadlocksAvailable)
                            {
                                report.DeadlockNote =
                                    "The system_health ring buffer is unavailable for this connection.";
                            }

                            if (await reader.NextResultAsync(ct))
                            {
                                while (await reader.ReadAsync(ct))
                                {
                                    // A graph that fails to parse throws into the catch below,
                                    // which discards every deadlock collected so far.
                                    report.Deadlocks.Add(ParseDeadlock(
                                        reader.GetDateTime(0),
                                        reader.GetString(1)));
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the permission or deadlock step resets the deadlock data
                        // and leaves the fragmentation section untouched.
                        report.DeadlocksAvailable = false;
                        report.Deadlocks.Clear();

                        // These SQL error numbers are the ones DiagnosticFailure also reports as
                        // missing permission; here the note adds the number and the server's
                        // message.
                        if (ex is SqlException sqlEx && sqlEx.Number is 229 or 297 or 300 or 15151 or 15247)
                        {
                            report.DeadlockPermissionMissing = true;
                            report.DeadlockNote = $"Deadlock report unavailable (SQL error {sqlEx.Number}): {sqlEx.Message}";
                        }
                        else
                        {
                            // Fragmentation remains usable, even if deadlock inspection
                            // is blocked by permissions or an unavailable ring buffer.
                            report.DeadlockNote =
                                DiagnosticFailure(ex);
                        }
                    }

                    // Cached for five minutes only when both sections succeeded, otherwise for one
                    // minute, so a partial result is retried sooner; connection failures never
                    // reach this line.
                    report.CheckedAtUtc = DateTime.UtcNow;
                    _cache.Set(
                        cacheKey,
                        report,
                        TimeSpan.FromMinutes(report.FragmentationAvailable && report.DeadlocksAvailable ? 5 : 1));

                    return report;
                }
                finally
                {
                    // Runs on every path inside the gate, including the second cache hit and any
                    // exception, so a failed run cannot block later diagnostics.
                    DiagnosticsGate.Release();
                }
            }
            finally
            {
                if (db is not null)
                    await db.DisposeAsync();
            }
        }

        /// <summary>
        /// Turns an exception into a fixed note: SQL error -2 gives the timeout text, the
        /// permission-related numbers give the permission text, and anything else gives the generic
        /// text. The exception message itself is never included.
        /// </summary>
        private static string DiagnosticFailure(Exception ex) =>
            ex is SqlException { Number: -2 }
                ? "Diagnostic query timed out. Try again later."
                : ex is SqlException { Number: 229 or 297 or 300 or 15151 or 15247 }
                    ? "Unavailable: the application database login lacks permission to read this diagnostic."
                    : "Diagnostic unavailable for this connection. Check SQL permissions and diagnostic availability.";

        /// <summary>
        /// Parses one graph whose root is the deadlock element. DTDs are prohibited and no resolver
        /// is set, so a graph carrying a DTD throws instead of loading; the timestamp is labelled
        /// UTC without shifting it.
        /// </summary>
        private static DatabaseDeadlockDto ParseDeadlock(
            DateTime timestamp,
            string xml)
        {
            using var stringReader = new StringReader(xml);
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            using var reader = XmlReader.Create(stringReader, settings);
            var xDocument = XElement.Load(reader);
            // Collects victim process ids from victim-list. A process counts as a victim when its
            // id attribute is in this set, and a graph without victim-list marks no process as a
            // victim.
            var victims = xDocument.Element("victim-list")?.Elements("victimProcess")
                .Select(x => (string?)x.Attribute("id")).ToHashSet() ?? [];

            return new DatabaseDeadlockDto
            {
                EventTimeUtc = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc),
                GraphXml = xml,
                Resources = xDocument.Element("resource-list")?.Elements()
                    .Select(x => string.Join(" / ", new[]
                    {
                        (string?)x.Attribute("objectname"),
                        (string?)x.Attribute("indexname")
                    }.Where(value => !string.IsNullOrEmpty(value))))
                    .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList() ?? [],
                Processes = xDocument.Element("process-list")?.Elements("process")
                    .Select(x => new DeadlockProcessDto
                    {
                        SessionId = (string?)x.Attribute("spid") ?? "",
                        IsVictim = victims.Contains((string?)x.Attribute("id")),
                        Hostname = (string?)x.Attribute("hostname") ?? "",
                        Application = (string?)x.Attribute("clientapp") ?? "",
                        Transaction = (string?)x.Attribute("transactionname") ?? "",
                        IsolationLevel = (string?)x.Attribute("isolationlevel") ?? "",
                        SqlText = x.Element("inputbuf")?.Value.Trim() ?? ""
                    }).ToList() ?? []
            };
        }
    }
}
