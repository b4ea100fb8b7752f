/*
 * Reads workspace, bundle, image, log, activity, rate-limit, process-sample and standby-directory
 * data from the database and shapes it into report rows, and also writes provision log entries.
 * Every method opens its own context from the injected factory and disposes it before returning,
 * so the methods share no tracked entities and need no call order. Some reports filter, group and
 * sort entirely in SQL, while others load a narrowed row set and finish grouping, ranking,
 * filtering or paging in memory with LINQ to Objects. The two logging methods are the only
 * writers, and only LogCreation and GetStandByOverviewData catch exceptions and hand them to the
 * logging service.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Dto.AnomalyDetection;
using Models.Enums;
using Models.Filtering;
using Models.Pagination;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Services
{
    public class ReportService
    {
        #region Private Properties
        /// <summary>
        /// Factory rather than a single context, so each call gets a short-lived context and
        /// concurrent report calls on one service instance never share a DbContext.
        /// </summary>
        private IDbContextFactory<WsmContext> _contextFactory;
        /// <summary>
        /// Receives the exceptions caught in LogCreation and GetStandByOverviewData; the other
        /// methods let failures propagate to the caller.
        /// </summary>
        private readonly ILoggingService _loggingService;
        #endregion

        #region Constructor
        public ReportService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;   
        }
        #endregion

        #region Public Methods
        public List<BundleImage> GetBundleImageData()
        {
            var usedBundles = new List<BundleImage>();
            using (var context = _contextFactory.CreateDbContext())
            {
                // First query projects every directory workspace into a BundleImage; the Image
                // property is filled afterwards, one row at a time.
                usedBundles = context.DirectoryWorkspaces
                    .Select(x => new BundleImage
                    {
                        WorkSpace = x.WorkSpId,
                        Account = x.Account,
                        Bundle = x.BundleId,
                        Directory = x.DirectoryId,
                        Region = x.Region
                    })
                    .ToList();

                // Runs up to two lookups per workspace row, so the number of database round trips
                // grows with the number of workspaces.
                foreach(var item in usedBundles)
                {
                    // Bundle must match both id and region and carry an image id; if none matches,
                    // Image keeps whatever default BundleImage gives it.
                    var bundle = context.Bundles.FirstOrDefault(x => x.BundleId == item.Bundle && x.Region == item.Region && x.ImageId != null);
                    if (bundle is not null) 
                    {
                        // Prefers the image's name; when no image row with a name exists, the raw
                        // ImageId is shown instead, so the column mixes names and ids.
                        var image = context.Images.FirstOrDefault(x => x.ImageId == bundle.ImageId && x.Name != null);
                        if(image is not null)
                        {
                            item.Image = image.Name;
                        }
                        else
                        {
                            item.Image = bundle.ImageId;
                        }
                    }
                }

                // Sorting happens in memory after Image is filled, since Image is not known to the
                // database query.
                usedBundles = usedBundles
                    .OrderBy(x => x.Region).ThenBy(x => x.Bundle).ThenBy(x => x.Image)
                    .ToList();
            }
            return usedBundles;
        }

        public List<WsmLog> GetAuditLogData(DateTime fromDate, DateTime toDate)
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // Both date bounds are inclusive and only Audit-severity entries are returned,
                // newest first.
                return context.WsmLogs
                    .Where(x => x.LogDateTime >= fromDate && x.LogDateTime <= toDate && x.Severity == LoggingSeverity.Audit)
                    .OrderByDescending(x => x.LogDateTime)
                    .ToList();
            }
        }

        public List<string> GetActivityUsers()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // Distinct and ordering run in SQL, giving each username once in ascending order.
                return context.Activities.Select(x => x.Username).Distinct().OrderBy(x => x).ToList();
            }
        }

        public List<UnderperformingDetail> GetUnderperforming()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // Reads the single configuration row; HPU and HMU are the thresholds compared
                // against each workspace's AP and AM values.
                var config = context.PortalConfiguration.FirstOrDefault();
                var hpu = config.HPU;
                var hmu = config.HMU;

                // A workspace qualifies when it has at least one alert and either AP or AM reaches
                // its threshold, e.g. HPU 80 and AP 85 qualifies even if AM is low.
                var workspaces = context.DirectoryWorkspaces
                    .Where(x => x.AlertCount >= 1 && (x.AP >= hpu || x.AM >= hmu))
                    .Select(x => new UnderperformingDetail
                    {
                        Id = x.DirectoryWorkspaceId,
                        WorkSpaceId = x.WorkSpId,
                        AP = x.AP,
                        AM = x.AM,
                        ComputeType = x.ComputeTypeName,
                        UserName = x.Username,
                        PerformanceEvents = x.AlertCount
                    })
                    .OrderByDescending(x => x.PerformanceEvents)
                    .ToList();

                return workspaces;
            }
        }

        public List<UnderperformingDetail> GetOverperforming()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // Uses the LPU and LMU thresholds, the counterparts of those read in
                // GetUnderperforming.
                var config = context.PortalConfiguration.FirstOrDefault();
                var lpu = config.LPU;
                var lmu = config.LMU;

                // Unlike GetUnderperforming, both values must be at or below their thresholds, and
                // an alert count of at least one is still required; results reuse the
                // UnderperformingDetail shape.
                var workspaces = context.DirectoryWorkspaces
                    .Where(x => x.AlertCount >= 1 && (x.AP <= lpu && x.AM <= lmu))
                    .Select(x => new UnderperformingDetail
                    {
                        Id = x.DirectoryWorkspaceId,
                        WorkSpaceId = x.WorkSpId,
                        AP = x.AP,
                        AM = x.AM,
                        ComputeType = x.ComputeTypeName,
                        UserName = x.Username,
                        PerformanceEvents = x.AlertCount
                    })
                    .OrderByDescending(x => x.PerformanceEvents)
                    .ToList();
                return workspaces;
            }
        }

        public List<WorkspaceActivity> GetUserActivityData(string username)
        {
            var data = new List<WorkspaceActivity>();
            using (var context = _contextFactory.CreateDbContext())
            {
                // Exact username match, most recent activity first.
                var result = context.Activities.Where(x => x.Username == username)
                    .OrderByDescending(x => x.ActivityTime)
                    .ToList();
                data = result;
            }

            return data;
        }

        public async Task<List<RateExceededHourlyReportItem>> GetRateExceededHourlyReport(DateTime reportDate)
        {
            // Window is the calendar day of reportDate: midnight inclusive to next midnight
            // exclusive, whatever time of day was passed.
            var startDate = reportDate.Date;
            var endDate = startDate.AddDays(1);

            using var context = _contextFactory.CreateDbContext();

            // Only rows flagged Exceeded are counted, one group per hour, account, region, service
            // and method.
            var rows = await context.RateExceededLogs
                .Where(x => x.TimeStamp >= startDate && x.TimeStamp < endDate)
                .Where(x => x.Exceeded)
                .GroupBy(x => new
                {
                    Year = x.TimeStamp.Year,
                    Month = x.TimeStamp.Month,
                    Day = x.TimeStamp.Day,
                    Hour = x.TimeStamp.Hour,
                    x.Account,
                    x.Region,
                    x.ServiceName,
                    x.MethodName
                })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    g.Key.Day,
                    g.Key.Hour,
                    g.Key.Account,
                    g.Key.Region,
                    g.Key.ServiceName,
                    g.Key.MethodName,
                    Count = g.Count()
                })
                .OrderBy(x => x.Year)
                .ThenBy(x => x.Month)
                .ThenBy(x => x.Day)
                .ThenBy(x => x.Hour)
                .ThenBy(x => x.Account)
                .ThenBy(x => x.Region)
                .ThenBy(x => x.ServiceName)
                .ThenBy(x => x.MethodName)
                .ToListAsync();

            // Rebuilds the bucket bounds in memory from the grouped parts; Hour 14 yields
            // HourStart 14:00 and HourEnd 15:00, with DateTimeKind Unspecified.
            return rows
                .Select(x => new RateExceededHourlyReportItem
                {
                    HourStart = new DateTime(x.Year, x.Month, x.Day, x.Hour, 0, 0),
                    HourEnd = new DateTime(x.Year, x.Month, x.Day, x.Hour, 0, 0).AddHours(1),
                    Account = x.Account,
                    Region = x.Region,
                    ServiceName = x.ServiceName,
                    MethodName = x.MethodName,
                    Count = x.Count
                })
                .ToList();
        }

        public async Task<List<ProcessReportDto>> GetProcessBreakdown(
            string processName,
            string directoryId,
            string computeType)
        {
            using var context = _contextFactory.CreateDbContext();

            // Only process samples from the last seven days, measured in UTC from the moment of
            // the call, are considered.
            var cutoffDate = DateTime.UtcNow.AddDays(-7);

            // Pairs each process sample with workspaces whose ComputerName equals the sample's
            // ComputeTypeName, then narrows to the requested directory, process name and the
            // workspace's compute type.
            var rows = await context.WorkspaceProcesses
                .Join(
                    context.DirectoryWorkspaces,
                    process => process.ComputeTypeName,
                    workspace => workspace.ComputerName,
                    (process, workspace) => new
                    {
                        process,
                        workspace
                    })
                .Where(x => x.workspace.DirectoryId == directoryId)
                .Where(x => x.process.ProcessName == processName)
                .Where(x => x.process.CreatedDate >= cutoffDate)
                .Where(x => x.workspace.ComputeTypeName == computeType)
                .Select(x => new
                {
                    x.process.ComputeTypeName,
                    x.process.ProcessName,
                    x.process.ProcessorUsage,
                    x.process.MemoryUsage
                })
                .ToListAsync();

            // Aggregation and top-5 ranking run in memory on the materialised rows.
            return rows
                .GroupBy(p => new
                {
                    p.ComputeTypeName,
                    p.ProcessName
                })
                .Select(g => new
                {
                    g.Key.ComputeTypeName,
                    g.Key.ProcessName,
                    MaxCpu = g.Max(x => x.ProcessorUsage),
                    MaxMem = g.Max(x => x.MemoryUsage),
                    AvgCpu = (int)g.Average(x => x.ProcessorUsage),
                    AvgMem = (int)g.Average(x => x.MemoryUsage)
                })
                .GroupBy(x => x.ComputeTypeName)
                .SelectMany(g => g
                    .OrderByDescending(x => x.MaxCpu)
                    .ThenByDescending(x => x.MaxMem)
                    .Take(5))
                .Select(x => new ProcessReportDto
                {
                    ComputeTypeName = x.ComputeTypeName,
                    ProcessName = x.ProcessName,
                    ProcessorUsage = x.MaxCpu,
                    MemoryUsage = x.MaxMem,
                    AvgMemoryUsage = x.AvgMem,
                    AvgProcessorUsage = x.AvgCpu
                })
                .ToList();
        }

        #region Helpers
        public async Task<List<ProcessReportCpuQueryResult>> GetTopCpuProcessesAsync(
        string directoryId,
        DateTime from,
        DateTime to)
        { 
            // Cutoff is seven days before now in UTC; the from and to arguments take no part in
            // the query.
            var cutoffDate = DateTime.UtcNow.AddDays(-7);
            using var db = _contextFactory.CreateDbContext();

            // Aggregated computes peak and mean CPU per compute type and process; the inner CAST
            // to float stops SQL Server from averaging integers with integer division, and the
            // outer CAST truncates the result to int.
            const string sql = @"
                        WITH Aggregated AS
                        (
                            SELECT
                                workspace.ComputeTypeName,
                                process.ProcessName,
                                CAST(MAX(process.ProcessorUsage) AS int) AS ProcessorUsage,
                                CAST(AVG(CAST(process.ProcessorUsage AS float)) AS int) AS AvgProcessorUsage
                            FROM WorkspaceProcesses process
                            INNER JOIN DirectoryWorkspaces workspace
                                ON process.ComputeTypeName = workspace.ComputerName
                            WHERE workspace.DirectoryId = {0}
                              AND process.CreatedDate >= {1}
                            GROUP BY
                                workspace.ComputeTypeName,
                                process.ProcessName
                        ),
                        Ranked AS
                        (
                            SELECT
                                *,
                                ROW_NUMBER() OVER
                                (
                                    PARTITION BY ComputeTypeName
                                    ORDER BY ProcessorUsage DESC
                                ) AS RowNumber
                            FROM Aggregated
                        )
                        SELECT
                            ComputeTypeName,
                            ProcessName,
                            ProcessorUsage,
                            AvgProcessorUsage
                        FROM Ranked
                        WHERE RowNumber <= 5
                    ";

            // FormattableStringFactory turns {0} and {1} into database parameters, so directoryId
            // is never spliced into the SQL text; the final SELECT has no ORDER BY, so row order
            // is unspecified.
            return await db.Set<ProcessReportCpuQueryResult>()
                .FromSqlInterpolated(FormattableStringFactory.Create(sql, directoryId, cutoffDate))
                .AsNoTracking()
                .ToListAsync();
        }

        public async Task<List<ProcessReportMemQueryResult>> GetTopMemProcessesAsync(
            string directoryId,
            DateTime from,
            DateTime to)
        {
            var cutoffDate = DateTime.UtcNow.AddDays(-7);
            using var db = _contextFactory.CreateDbContext();

            // Same shape as the CPU query but ranked by peak memory; the mean is cast to BIGINT
            // and the result is ordered by compute type and then peak memory descending.
            const string sql = @"
                        WITH Aggregated AS
                        (
                            SELECT
                                workspace.ComputeTypeName,
                                process.ProcessName,
                                CAST(AVG(CAST(process.MemoryUsage AS float)) AS BIGINT) AS AvgMemoryUsage,
                                MAX(process.MemoryUsage) AS MemoryUsage
                            FROM WorkspaceProcesses AS process
                            INNER JOIN DirectoryWorkspaces AS workspace
                                ON process.ComputeTypeName = workspace.ComputerName
                            WHERE workspace.DirectoryId = {0}
                              AND process.CreatedDate >= {1}
                            GROUP BY
                                workspace.ComputeTypeName,
                                process.ProcessName
                        ),
                        Ranked AS
                        (
                            SELECT
                                ComputeTypeName,
                                ProcessName,
                                AvgMemoryUsage,
                                MemoryUsage,
                                ROW_NUMBER() OVER
                                (
                                    PARTITION BY ComputeTypeName
                                    ORDER BY MemoryUsage DESC
                                ) AS RowNumber
                            FROM Aggregated
                        )
                        SELECT
                            ComputeTypeName,
                            ProcessName,
                            AvgMemoryUsage,
                            MemoryUsage
                        FROM Ranked
                        WHERE RowNumber <= 5
                        ORDER BY
                            ComputeTypeName,
                            MemoryUsage DESC
                    ";

            // Result columns must match the properties of ProcessReportMemQueryResult for EF to
            // materialise the rows.
            return await db.Set<ProcessReportMemQueryResult>()
                .FromSqlInterpolated(FormattableStringFactory.Create(sql, directoryId, cutoffDate))
                .AsNoTracking()
                .ToListAsync();
        }

        private int GetHourOfWeek(DateTime utc)
        {
            // DayOfWeek counts from Sunday as 0, giving a range of 0 to 167; e.g. Tuesday 13:00
            // gives 2 × 24 + 13 = 61.
            return ((int)utc.DayOfWeek * 24) + utc.Hour;
        }
        #endregion

        public async Task<WsmPaginatedResponse<WorkspaceLatencyReportRowDto>> GetLatencyReport(LatencyReportRequest request)
        {
            // A null request is treated as an all-default request rather than throwing.
            request ??= new LatencyReportRequest();

            using var context = _contextFactory.CreateDbContext();

            // Runs the stored procedure and loads every row it returns; all filtering, sorting and
            // paging after this point happen in memory.
            var rows = await context.Database
                .SqlQuery<WorkspaceLatencyReportRowDto>($"EXEC GetLatencyReport")
                .AsNoTracking()
                .ToListAsync();

            // AsQueryable over a List keeps LINQ to Objects semantics, which is what allows the
            // string.Contains overload with StringComparison below.
            var query = rows.AsQueryable();

            //Filtering
            if (!string.IsNullOrWhiteSpace(request.Keyword))
            {
                var keyword = request.Keyword.Trim();

                // Keyword matches case-insensitively as a substring of any of six text columns;
                // null or blank columns are skipped rather than matched.
                query = query.Where(x =>
                    (!string.IsNullOrWhiteSpace(x.Directory) && x.Directory.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.Username) && x.Username.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.OutOfHoursChosenIdealRegion) && x.OutOfHoursChosenIdealRegion.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.Error) && x.Error.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.WorkspaceId) && x.WorkspaceId.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.OutOfHoursLastSwitchSource) && x.OutOfHoursLastSwitchSource.Contains(keyword, StringComparison.OrdinalIgnoreCase)));
            }

            // When EnabledMode is given, rows must match it on both the Enabled and EnabledMode
            // fields.
            if (request.EnabledMode.HasValue)
            {
                query = query.Where(x => x.Enabled == request.EnabledMode.Value);
                query = query.Where(x => x.EnabledMode == request.EnabledMode.Value);
            }

            // Applied on every call, so rows are always narrowed to the request's
            // OutOfHoursEnabled value, including its default when unset.
            query = query.Where(x => x.OutOfHoursEnabled == request.OutOfHoursEnabled);

            //Sorting
            query = (request.SortBy ?? "").Trim().ToLowerInvariant() switch
            {
                "primary_latency" => request.Descending
                    ? query.OrderByDescending(x => x.InRegionLatency)
                    : query.OrderBy(x => x.InRegionLatency),

                "latency_overhead" => request.Descending
                    ? query.OrderByDescending(x => x.LatencyOverhead)
                    : query.OrderBy(x => x.LatencyOverhead),

                _ => request.Descending
                    ? query.OrderByDescending(x => x.LatencyOverhead)
                    : query.OrderBy(x => x.LatencyOverhead)
            };

            // Total counts rows after filtering, before paging.
            var total = query.Count();

            var pageSize = request.Take;
            // Page number is derived from the offset; e.g. Skip 20 and Take 10 gives 20 / 10 + 1 =
            // page 3.
            var currentPage = request.Skip / pageSize + 1;

            var pagedItems = query
                .Skip(request.Skip)
                .Take(request.Take)
                .ToList();

            // RecordsDisplayed carries the requested page size, not the number of items actually
            // returned on this page.
            return new WsmPaginatedResponse<WorkspaceLatencyReportRowDto>()
            {
                Result = pagedItems,
                RecordsDisplayed = pageSize,
                PageNumber = currentPage,
                TotalRecords = total
            };
        }

        private string GetLatencyIndicator(
        double distanceKm,
        double latencyMs)
        {
            // Non-positive distance or latency means there is no usable measurement, and it is
            // shown as the red indicator.
            if (distanceKm <= 0 || latencyMs <= 0)
            {
                return "<i class=\"fa-solid fa-circle text-danger\"></i>";
            }

            // Expected latency is one millisecond per 20 km, floored at 20 ms; e.g. 3000 km gives
            // 150 ms and 200 km gives the 20 ms floor.
            var expected =
                Math.Max(
                    distanceKm / 20.0,
                    20.0);

            // Acceptable is 1.5 × expected and degraded is 3 × expected; for 3000 km that is 225
            // ms and 450 ms.
            var acceptable =
                expected * 1.5;

            var degraded =
                expected * 3.0;

            // Anything up to 100 ms is green regardless of distance; otherwise 3000 km at 300 ms
            // exceeds 225 but not 450, so it falls to the amber branch.
            if (latencyMs <= acceptable ||
                latencyMs <= 100.0)
            {
                return "<i class=\"fa-solid fa-circle text-success\"></i>";
            }

            if (latencyMs <= degraded)
            {
                return "<i class=\"fa-solid fa-circle text-warning\"></i>";
            }

            return "<i class=\"fa-solid fa-circle text-danger\"></i>";
        }

        private string GetLatencyDescription(
        double distanceKm,
        double latencyMs)
        {
            // Uses the same thresholds as GetLatencyIndicator, but unusable inputs are shown muted
            // instead of red, and the latency number itself is printed inside the span.
            if (distanceKm <= 0 || latencyMs <= 0)
            {
                return $"<span class=\"text-muted fw-bold\">{latencyMs}</span>";
            }

            var expected =
                Math.Max(
                    distanceKm / 20.0,
                    20.0);

            var acceptable =
                expected * 1.5;

            var degraded =
                expected * 3.0;

            if (latencyMs <= acceptable || latencyMs <= 100.0)
            {
                return $"<span class=\"text-success fw-bold\">{latencyMs}</span>";
            }

            if (latencyMs <= degraded)
            {
                return $"<span class=\"text-warning fw-bold\">{latencyMs}</span>";
            }

            return $"<span class=\"text-danger fw-bold\">{latencyMs}</span>";
        }

        private HashSet<string> ParseWarnings(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            // Splits on commas, semicolons, pipes and spaces and keeps only the tokens Green,
            // Amber and Red; the case-insensitive set stores "red,RED" once, under the casing seen
            // first.
            return input
                .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x =>
                    x.Equals("Green", StringComparison.OrdinalIgnoreCase) ||
                    x.Equals("Amber", StringComparison.OrdinalIgnoreCase) ||
                    x.Equals("Red", StringComparison.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public async Task<List<WorkspaceProvisionLog>> GetWorkspaceProvisionLogs(DateTime reportDate)
        {
            // Window is the whole calendar month containing reportDate, from its first day
            // inclusive to the first day of the next month exclusive.
            var startDate = new DateTime(reportDate.Year, reportDate.Month, 1);
            var endDate = startDate.AddMonths(1);

            using var db = _contextFactory.CreateDbContext();

            return await db.WorkspaceProvisionLogs
                .AsNoTracking()
                .Where(x => x.LogDate >= startDate && x.LogDate < endDate)
                .OrderByDescending(x => x.LogDate)
                .ToListAsync();
        }

        public async Task<(int TotalWorkspaces, int StandByWorkspaces, int NotConnectedWorkspaces, int InactiveMorethanNdays)> GetWorkspaceEstateSummary()
        {
            using var db = _contextFactory.CreateDbContext();

            // Each CountAsync below is a separate SQL query over the same base query.
            var workspaces = db.DirectoryWorkspaces.AsNoTracking();

            var totalWorkspaces = await workspaces.CountAsync();
            var standByWorkspaces = await workspaces.CountAsync(x => x.SecondaryWorkSpace);
            var notConnectedWorkspaces = await workspaces.CountAsync(x => x.LastConnect == null);
            // Inactive means more than 27 unused days, i.e. 28 or more.
            var inactiveMorethanNdays = await workspaces.CountAsync(x => x.UnusedDays > 27);

            return (
                totalWorkspaces,
                standByWorkspaces,
                notConnectedWorkspaces,
                inactiveMorethanNdays
            );
        }

        public async Task<List<(DateTime Date, int TotalWorkspaces, int StandByWorkspaces, int NotConnectedWorkspaces, int InactiveMorethanNdays)>> GetWorkspaceEstateHistory(DateTime reportDate)
        {
            var startDate = new DateTime(reportDate.Year, reportDate.Month, 1);
            var endDate = startDate.AddMonths(1);

            using var db = _contextFactory.CreateDbContext();

            // Joins daily fetch records to workspaces by id for the month containing reportDate;
            // the standby, connection and unused-day flags come from the workspace's current row,
            // not from that day.
            var data = await (from hours in db.Hours.AsNoTracking()
                              join workspace in db.DirectoryWorkspaces.AsNoTracking()
                              on hours.WorkspaceID equals workspace.WorkSpId
                              where hours.DateFetched >= startDate
                              && hours.DateFetched < endDate
                              select new
                              {
                                  hours.DateFetched,
                                  hours.WorkspaceID,
                                  workspace.SecondaryWorkSpace,
                                  workspace.LastConnect,
                                  workspace.UnusedDays
                              })
                              .ToListAsync();

            // One tuple per day that has any fetch record, in date order; days without records are
            // absent rather than reported as zero.
            return data
                .GroupBy(x => x.DateFetched.Date)
                .OrderBy(x => x.Key)
                .Select(g =>
                {
                    // A workspace fetched several times on one day is counted once, using its
                    // first row; all its rows carry the same current workspace flags anyway.
                    var uniqueWorkspaces = g
                        .GroupBy(x => x.WorkspaceID)
                        .Select(x => x.First())
                        .ToList();

                    return (
                        g.Key,
                        uniqueWorkspaces.Count,
                        uniqueWorkspaces.Count(x => x.SecondaryWorkSpace),
                        uniqueWorkspaces.Count(x => x.LastConnect == null),
                        uniqueWorkspaces.Count(x => x.UnusedDays > 27)
                    );
                })
                .ToList();
        }

        public void LogCreation(string workspaceId, string username, WorkspaceHistoryAction action)
        {
            try
            {
                // Timestamp, year and month come from separate DateTime.Now reads in local time.
                using var db = _contextFactory.CreateDbContext();
                var entity = new WorkspaceProvisionLog
                {
                    WorkspaceId = workspaceId,
                    Username = username,
                    LogDate = DateTime.Now,
                    Year = DateTime.Now.Year,
                    Month = DateTime.Now.Month,
                    Action = action
                };

                db.WorkspaceProvisionLogs.Add(entity);
                db.SaveChanges();

            }catch (Exception ex)
            {
                // Failures are logged as Critical and swallowed, so callers never see an exception
                // from this method.
                _loggingService.CreateErrorLog("Error loggin WorkSpace creation", "ReportService", "LogCreation", LoggingSeverity.Critical, ex);
            }
        }

        public void LogDeletion(string workspaceId, string username)
        {
            using var db = _contextFactory.CreateDbContext();

            // Removes every portal task for this workspace and user before writing the log entry.
            var pending = db.PortalTasks
                .Where(x => x.workspaceid == workspaceId && x.UserName == username)
                .ToList();

            if(pending.Count > 0)
            {
                db.PortalTasks.RemoveRange(pending);
            }

            // The task removal is committed by this first SaveChanges, so if the log insert below
            // fails the tasks stay deleted; unlike LogCreation, exceptions here reach the caller.
            db.SaveChanges();

            var entity = new WorkspaceProvisionLog
            {
                WorkspaceId = workspaceId,
                Username = username,
                LogDate = DateTime.Now,
                Year = DateTime.Now.Year,
                Month = DateTime.Now.Month,
                Action = WorkspaceHistoryAction.Deleted
            };

            db.WorkspaceProvisionLogs.Add(entity);
            db.SaveChanges();
        }

        public async Task<List<StandByOverviewDto>> GetStandByOverviewData()
        {
            var result = new List<StandByOverviewDto>();
            using (var context = _contextFactory.CreateDbContext())
            {
                try
                {
                    // Only directories linked to a standby directory produce a row.
                    var directories = await context.Directories.Where(d => d.StandByDirectoryId != null).ToListAsync();

                    foreach (var directory in directories)
                    {
                        // Tags are loaded with the primary workspaces because the exclusion checks
                        // below read them in memory.
                        var primaryWorkspaces = await context.DirectoryWorkspaces.Include(w => w.WorkspaceTags).Where(w => w.DirectoryId == directory.DirectoryId).ToListAsync();
                        var standByWorkspaces = await context.DirectoryWorkspaces.Where(w => w.DirectoryId == directory.StandByDirectoryId).ToListAsync();

                        // Workspaces tagged NoStandBy are listed as excluded and skipped by the
                        // missing check.
                        var excluded = primaryWorkspaces
                            .Where(w => w.WorkspaceTags.Any(t => t.TagName == "NoStandBy"))
                            .Select(p => new StandByDetailDto { Directory = directory.DirectoryName, WorkSpaceId = p.WorkSpId })
                            .ToList();

                        // A non-excluded workspace is missing when it has no secondary id, or when
                        // that id is not among the standby directory's workspaces.
                        var missing = primaryWorkspaces
                            .Where(p => !p.WorkspaceTags.Any(t => t.TagName == "NoStandBy"))
                            .Where(p => string.IsNullOrEmpty(p.SecondaryWorkSpId)
                                        || !standByWorkspaces.Any(s => s.WorkSpId == p.SecondaryWorkSpId))
                            .Select(p => new StandByDetailDto { Directory = directory.DirectoryName, WorkSpaceId = p.WorkSpId })
                            .ToList();


                        var row = new StandByOverviewDto
                        {
                            DirectoryId = directory.DirectoryId,
                            DirectoryOu = directory.DirectoryOU,
                            TotalPrimary = primaryWorkspaces.Count,
                            TotalStandBy = standByWorkspaces.Count,
                            TotalExcluded = excluded.Count,
                            TotalMissing = missing.Count,
                            StandByMissing = missing,
                            StandByExcluded = excluded
                        };

                        // Rows are added one directory at a time, so if a later directory throws,
                        // the rows already built are still returned.
                        result.Add(row);
                    }
                }
                catch(Exception ex) 
                {
                    // Errors are logged as Critical and not rethrown; the caller receives whatever
                    // rows were completed, possibly an empty list.
                    _loggingService.CreateErrorLog("Error retrieving StandBy Overview data", 
                        nameof(ReportService), 
                        nameof(GetStandByOverviewData), 
                        LoggingSeverity.Critical, 
                        ex);
                }

            }
            return result;
        }
        #endregion

    }
}
