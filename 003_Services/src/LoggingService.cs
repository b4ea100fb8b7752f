/*
 * Writes application logs to the database and purges old data. LogCleanup reads retention days
 * from the first portal configuration row, deletes completed tasks and duplicate workspaces, then
 * runs CleanupTarget over each table. CleanupTarget deletes expired rows in batches of 5000 until
 * a batch finds none. CreateLog inserts a plain row, while CreateErrorLog merges repeats within an
 * hour by a SHA-256 fingerprint and falls back to a text file when the database write throws. Each
 * method opens its own short-lived context from the factory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Helpers;
using Models.Pagination;

namespace Services;

public class LoggingService : ILoggingService
{
    private IDbContextFactory<WsmContext> _contextFactory { get; set; }

    public LoggingService(IDbContextFactory<WsmContext> contextFactory)
    { 
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Returns without purging anything when no configuration row exists. A null LogRemovalDays or
    /// RetentionDays means 60 days. Log tables are purged by logDays, and statistic and metric
    /// tables by statDays.
    /// </summary>
    public async Task LogCleanup(CancellationToken ct = default)
    {
        int logDays, statDays;
        using (var db = _contextFactory.CreateDbContext())
        {
            var settings = await db.PortalConfiguration.FirstOrDefaultAsync();
            if (settings == null) return;
            logDays = settings.LogRemovalDays ?? 60;
            statDays = settings.RetentionDays ?? 60;
            
            
            // Cleanup task events that have completed
            await db.PortalTasks.Where(x => x.Completed)
                .ExecuteDeleteAsync();
        }
        
        // Runs after the configuration context is disposed, and each later step opens its own
        // context.
        await DedupeWorkspaces();

        // WsmLogs
        await CleanupTarget(
            schema: "dbo",
            table: "WsmLogs",
            index: "IX_WsmLogs_Purge",
            dateColumn: "LogDateTime",
            threshold: logDays,
            keys: new[] { "Id" },
            ct: ct
        );

        await CleanupTarget(
            schema: "dbo",
            table: "WorkspacesWebLogs",
            index: "IX_WorkspacesWebLog_Purge",
            dateColumn: "Timestamp",
            threshold: logDays,
            keys: new[] { "Id" },
            ct: ct
        );

        // RateExceededLogs
        await CleanupTarget(
            schema: "dbo",
            table: "RateExceededLogs",
            index: "IX_RateExceededLog_Purge",
            dateColumn: "TimeStamp",
            threshold: logDays,
            keys: new[] { "Id" },
            ct: ct
        );

        // Stats
        await CleanupTarget(
            schema: "dbo",
            table: "Stats",
            index: "IX_Stats_Purge",
            dateColumn: "Updatetime",
            threshold: statDays,
            keys: new[] { "Id" },
            ct: ct
        );

        // WorkspaceProcesses
        await CleanupTarget(
            schema: "dbo",
            table: "WorkspaceProcesses",
            index: "IX_WorkSpaceProcess_Purge",
            dateColumn: "CreatedDate",
            threshold: statDays,
            keys: new[] { "Id" },
            ct: ct
        );

        await CleanupTarget(
            schema: "dbo",
            table: "WorkspaceLatencys",
            index: "IX_WorkSpaceLatency_Purge",
            dateColumn: "TimestampUtc",
            threshold: statDays,
            keys: new [] {"Id"},
            ct: ct
        );
        
         // Keyed by five columns rather than Id, so the batch delete joins on all of them.
         await CleanupTarget(
            schema: "dbo",
            table: "CohortBands",
            index: "IX_CohortBand_Purge",
            dateColumn: "UpdatedUtc",
            threshold: statDays,
            keys: new [] {"BundleId", "ComputeTypeName", "Region", "HourOfWeek", "Metric"}
        );
         
        await CleanupTarget(
            schema: "dbo",
            table: "ComputeAlerts",
            index: "IX_ComputeAlert_Purge",
            dateColumn: "AlertTime",
            threshold: statDays,
            keys: new [] {"Id"},
            ct: ct
        );
        
        await CleanupTarget(
            schema: "dbo",
            table: "AnomalyMetricAggregates",
            index: "IX_AnomalyMetricAggregated_Purge",
            dateColumn: "CreatedUtc",
            threshold: statDays,
            keys: new [] {"Id"},
            ct: ct
        );
        
        await CleanupTarget(
            schema: "dbo",
            table: "WorkspaceStatsAgg15",
            index: "IX_WorkspaceStatsAgg15_Purge",
            dateColumn: "CreatedUtc",
            threshold: statDays,
            keys: new [] {"Id"},
            ct: ct
        );
        
        await CleanupTarget(
            schema: "dbo",
            table: "WorkspaceStartupMetrics",
            index: "IX_WorkspaceStartupMetric_Purge",
            dateColumn: "BaselineUtc",
            threshold: statDays,
            keys: new [] {"Id"},
            ct: ct
        );
        
        // Uses a three-column composite key for the batch join.
        await CleanupTarget(
            schema: "dbo",
            table: "WorkspaceBaselines",
            index: "IX_WorkspaceBaseline_Purge",
            dateColumn: "UpdatedUtc",
            threshold: statDays,
            keys: new [] {"InstanceId", "Metric", "Window"},
            ct: ct
        );
    }

    /// <summary>
    /// Among rows sharing a WorkSpId, deletes every row that has another with a smaller
    /// DirectoryWorkspaceId, so the lowest id survives. For example, ids 3, 7 and 9 for one
    /// WorkSpId leave only 3.
    /// </summary>
    private async Task DedupeWorkspaces()
    {
        /* remove all but one of the same workspaces in the database */
        await using var db = _contextFactory.CreateDbContext();
        await db.DirectoryWorkspaces
            .Where(workspace => db.DirectoryWorkspaces
                .Any(other => other.WorkSpId == workspace.WorkSpId &&
                              other.DirectoryWorkspaceId < workspace.DirectoryWorkspaceId))
            .ExecuteDeleteAsync();
    }
    
    /// <summary>
    /// Deletes rows whose dateColumn is older than threshold days before the current UTC time. It
    /// works oldest first, in batches of 5000, pausing 100 ms between batches, until a batch
    /// deletes nothing or ct is cancelled. The delete joins each batch back to the table on keys,
    /// so every row matching a selected key combination is removed.
    /// </summary>
    private async Task CleanupTarget(
        string schema,
        string table,
        string index,
        string dateColumn,
        int threshold,
        string[] keys,
        CancellationToken ct = default)
    {
        // The start is recorded through CreateLog as a Warning row in WsmLogs, which is itself one
        // of the purged tables.
        CreateLog("Log Cleanup", 
        $"Starting log cleanup for [{schema}].[{table}] older than {threshold} days",
        null, null, "System", LoggingSeverity.Warning, "LoggingService", "LogCleanup");
        
        await using var db = _contextFactory.CreateDbContext();

        int rowsAffected = 0;

        // Key columns are bracketed. For example, keys InstanceId and Metric give the select list
        // [InstanceId], [Metric] and the join cte.[InstanceId] = L.[InstanceId] AND cte.[Metric] =
        // L.[Metric].
        var selectKeys = string.Join(", ", keys.Select(k => $"[{k}]"));
        var orderByKeys = string.Join(", ", keys.Select(k => $"[{k}] ASC"));
        var joinKeys = string.Join(" AND ", keys.Select(k => $"cte.[{k}] = L.[{k}]"));

        do
        {
            // Identifiers are interpolated into the text. The doubled braces survive interpolation
            // as {0} and {1}, which ExecuteSqlRawAsync binds as parameters for batch size and day
            // count. READPAST skips locked rows, and the low deadlock priority makes this
            // statement the one SQL Server prefers to abort in a deadlock.
            var sql = $@"
                        SET DEADLOCK_PRIORITY LOW;

                        DECLARE @BatchSize INT = {{0}};
                        DECLARE @LogDays INT = {{1}};
                        DECLARE @Cutoff DATETIME2(7) = DATEADD(DAY, -@LogDays, SYSUTCDATETIME());

                        ;WITH cte AS
                        (
                            SELECT TOP (@BatchSize) {selectKeys}
                            FROM [{schema}].[{table}] WITH (READPAST, INDEX({index}))
                            WHERE {dateColumn} < @Cutoff
                            ORDER BY {dateColumn} ASC, {orderByKeys}
                        )
                        DELETE L
                        FROM [{schema}].[{table}] AS L
                        INNER JOIN cte ON {joinKeys};";

            // Returns the number of rows the DELETE removed, which is the count that drives the
            // loop condition.
            rowsAffected = await db.Database.ExecuteSqlRawAsync(
                sql,
                5000,      // @BatchSize
                threshold  // @LogDays
            );

            // If ct is cancelled during the delay, this throws, so the loop can end by exception
            // rather than by the while check.
            await Task.Delay(100, ct);

        } while (rowsAffected > 0 && !ct.IsCancellationRequested);
    }
    
    /// <summary>
    /// Inserts one WsmLog row stamped with local time and saves it at once, with no duplicate
    /// merging. Severity defaults to Info and source to Web.
    /// </summary>
    public void CreateLog(
        string eventName, 
        string message,
        string? affectedWorkSpace, 
        string? affectedUser,
        string initiatedBy, 
        LoggingSeverity severity = LoggingSeverity.Info,
        string? file = null,
        string? function = null,
        LogSource logSource = LogSource.Web
    )
    {
        using (WsmContext context = _contextFactory.CreateDbContext())
        {
            var log = new WsmLog()
            {
                LogDateTime = DateTime.Now,
                EventName = eventName,
                User = affectedUser,
                Message = message,
                WorkSpace = affectedWorkSpace,
                Severity = severity,
                Location = file,
                Method = function,
                EventBy = initiatedBy,
                LogSource = logSource
            };

            context.WsmLogs.Add(log);
            context.SaveChanges();
        }
    }

    /// <summary>
    /// Records an error by merging it into the latest row with the same fingerprint last seen
    /// within the past hour, or else adding a new row. Any exception in the database path is
    /// swallowed, and only the message is then appended to a per-day file under Logs in the
    /// application base directory.
    /// </summary>
    public void CreateErrorLog(
        string message,
        string file,
        string function,
        LoggingSeverity severity,
        Exception? exception = null,
        LogSource logSource = LogSource.Web
    )
    {
        try
        {
            using (WsmContext context = _contextFactory.CreateDbContext())
            {
                var now = DateTime.UtcNow;
                // For example, a call at 14:30 UTC matches a row whose LastSeenUtc is 13:30 or
                // later.
                var duplicateWindowStart = now.AddHours(-1);
                
                var fingerprint = BuildLogFingerprint(
                    message,
                    file,
                    function,
                    severity,
                    logSource,
                    exception
                );
        
                var existingLog = context.WsmLogs
                    .Where(x => x.Fingerprint == fingerprint &&
                                x.LastSeenUtc >= duplicateWindowStart)
                    .OrderByDescending(x => x.LastSeenUtc)
                    .FirstOrDefault();

                if (existingLog is not null)
                {
                    existingLog.LastSeenUtc = now;
                    // A stored count of zero or less is treated as 1 before incrementing, so a row
                    // holding 0 becomes 2.
                    existingLog.RepeatCount = (existingLog.RepeatCount <= 0 ? 1 : existingLog.RepeatCount) + 1;
                    context.SaveChanges();
                    return;
                }

                // New error rows use UTC timestamps, unlike CreateLog, which uses local time.
                var log = new WsmLog()
                {
                    Message = message,
                    Location = file,
                    Method = function,
                    Severity = severity,
                    LogDateTime = DateTime.UtcNow,
                    FirstSeenUtc = now,
                    LastSeenUtc = now,
                    RepeatCount = 1,
                    LogSource = logSource,
                    Fingerprint = fingerprint
                };

                if (exception is not null)
                {
                    // Takes the line number of the top frame of the exception's stack trace, which
                    // is 0 when file information is unavailable. The full exception text is stored
                    // compressed.
                    var trace = new System.Diagnostics.StackTrace(exception, true);
                    var frame = trace.GetFrame(0);
                    var lineNumber = frame.GetFileLineNumber();
                    
                    log.LineNumber = lineNumber;
                    
                    var compressedException = TextCompression.CompressString(exception.ToString());
                    log.Exception = compressedException;
                }

                // Special Case
                if (!string.IsNullOrEmpty(message) && message.Contains("Rate exceeded"))
                {
                    log.Severity = LoggingSeverity.Important;
                }

                context.WsmLogs.Add(log);
                context.SaveChanges();
            }
        }
        catch
        {
            // If db logging fails write to file
            var path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // Creates one file per day, named from the short date with slashes replaced by
            // underscores, so the name follows the current culture's date format.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            
            if (!File.Exists(filepath))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(message);
                }
            }
        }
    }
    
    /// <summary>
    /// Joins the trimmed message, file and function, the severity and source names, and the
    /// exception's type name with '|', using empty strings for nulls. Returns the SHA-256 hash as
    /// 64 uppercase hex characters. Exception text and stack are left out, so two exceptions of one
    /// type at one place share a fingerprint.
    /// </summary>
    private static string BuildLogFingerprint(
        string? message,
        string? file,
        string? function,
        LoggingSeverity severity,
        LogSource logSource,
        Exception? exception)
    {
        var parts = new[]
        {
            message?.Trim() ?? string.Empty,
            file?.Trim() ?? string.Empty,
            function?.Trim() ?? string.Empty,
            severity.ToString(),
            logSource.ToString(),
            exception?.GetType().FullName ?? string.Empty
        };

        var raw = string.Join("|", parts);

        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = sha.ComputeHash(bytes);

        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Every log row dated within the filter's days (both inclusive) and, when one is chosen, of
    /// the filter's severity, newest first; for the log download.
    /// </summary>
    public List<WsmLog> FetchLogsForRange(LogDataRequest request)
    {
        using WsmContext context = _contextFactory.CreateDbContext();
        var logs = context.WsmLogs.Where(x => x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date);
        if (request.Filter.LogType != null)
        {
            logs = logs.Where(x => x.Severity == request.Filter.LogType);
        }

        return logs.OrderByDescending(x => x.LogDateTime).ToList();
    }

    /// <summary>
    /// Pages Info-severity rows only. The search matches EventName, User or Message. The sort is by
    /// event name when Sort is "Event Name" and by LogDateTime for any other non-empty value,
    /// descending unless SortDir is "asc". With no Sort, rows come in database order.
    /// </summary>
    public WsmPaginatedResponse<AuditLogDto> GetFilteredOrderedAuditList(WorkspaceDataRequest request)
    {
        using (WsmContext context = _contextFactory.CreateDbContext())
        {
            WsmPaginatedResponse<AuditLogDto> response = new WsmPaginatedResponse<AuditLogDto>();
            
            var query = context.WsmLogs.Where(x => x.Severity == LoggingSeverity.Info);
            
            if (!string.IsNullOrEmpty(request?.Filter?.Search))
            {
                query = query.Where(x => x.EventName.Contains(request.Filter.Search) ||
                                         x.User.Contains(request.Filter.Search) ||
                                         x.Message!.Contains(request.Filter.Search)
                );
            }

            if (!string.IsNullOrEmpty(request.Filter?.Sort))
            {
                if (request.Filter.Sort == "Event Name")
                {
                    query = request.Filter.SortDir == "asc" ? query = query.OrderBy(x => x.EventName) : query = query.OrderByDescending(x => x.EventName);
                }
                else
                {
                    query = request.Filter.SortDir == "asc" ? query = query.OrderBy(x => x.LogDateTime) : query = query.OrderByDescending(x => x.LogDateTime);
                }
            }

            // The total is counted after filtering but before paging.
            response.TotalRecords = query.Count();
            response.RecordsDisplayed = request.RecordsDisplayed;
            response.PageNumber = request.PageNumber;

            // PageNumber is 1-based, so page 3 with 25 per page skips 50 rows and takes the next
            // 25.
            var pagedResults = query.Skip((request.PageNumber - 1) * request.RecordsDisplayed)
                .Take(request.RecordsDisplayed).ToList();

            // The projection runs in memory after paging, and dates are formatted with the current
            // culture.
            response.Result = pagedResults.Select(x => new AuditLogDto()
            {
                Id = x.Id,
                LogDateTime = x.LogDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture),
                EventName = x.EventName,
                EventBy = x.EventBy,
                User = x.User,
                Message = x.Message
            }).ToList();
            
            return response;
        }
    }
}
