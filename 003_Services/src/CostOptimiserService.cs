/*
 * Turns stored Hours snapshots and Amazon Cost Explorer data into workspace cost summaries,
 * mode-change recommendations, efficiency counts and paged grids. Each public method that reads
 * the database opens its own WsmContext from the factory and disposes it when it returns, while
 * CostSummaryForMonth and GetRoleFilteredWorkspaceIds work inside the caller's context. Role-aware
 * methods first build a comma-joined list of allowed workspace ids, which their raw SQL splits
 * back with STRING_SPLIT. Several methods share one projection: billable hours divided by the
 * record's day of month, times the days in that month, compared with UsageThreshold. Most methods
 * catch and log errors and return an empty or partly filled result instead of throwing.
 */
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Microsoft.EntityFrameworkCore;
using Amazon;
using Amazon.CostExplorer;
using Amazon.CostExplorer.Model;
using Granularity = Amazon.CostExplorer.Granularity;
using Dimension = Amazon.CostExplorer.Dimension;
using DimensionValues = Amazon.CostExplorer.Model.DimensionValues;
using GetDimensionValuesRequest = Amazon.CostExplorer.Model.GetDimensionValuesRequest;
using GetDimensionValuesResponse = Amazon.CostExplorer.Model.GetDimensionValuesResponse;
using Amazon.CloudWatch.Model;
using ClosedXML.Excel;
using System.Data;
using Models.Pagination;
using Services.Facades;
using Microsoft.Data.SqlClient;

namespace Services
{
    public class CostOptimiserService : ICostOptimiserService
    {
        /// <summary>
        /// A context is created per public call rather than held in a field, so two calls never
        /// share one context's change tracker.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        /// <summary>
        /// Receives the error logs from the catch blocks and the Warning entries that
        /// GetCostBreakdown writes for records with missing cost data.
        /// </summary>
        private readonly ILoggingService _loggingService;

        public CostOptimiserService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Applies DirectoryWorkspaceRoleFilter for the user, then joins the remaining workspace
        /// ids with commas, so ids ws-1 and ws-2 give "ws-1,ws-2". The raw SQL in this class feeds
        /// the string to STRING_SPLIT, so the split values must line up with
        /// DirectoryWorkspaces.WorkSpId. The query runs on the caller's context, which stays open
        /// for the caller's own later queries.
        /// </summary>
        private async Task<string> GetRoleFilteredWorkspaceIds(WsmContext db, string username)
        {
            IQueryable<DirectoryWorkspace> query = db.DirectoryWorkspaces.AsQueryable();

            DirectoryWorkspaceRoleFilter filter = new DirectoryWorkspaceRoleFilter(db);
            query = filter.FilterQuery(query, username);

            // Null or empty ids are dropped here so the joined string has no blank entries such as
            // "a,,b".
            List<string> allowedWorkspaceIds = await query
                .Where(x => !string.IsNullOrEmpty(x.WorkSpId))
                .Select(x => x.WorkSpId)
                .ToListAsync();

            return string.Join(",", allowedWorkspaceIds);
        }

        /// <summary>
        /// For each directory, takes the date of its latest record flagged DorlafenCostOptimiser.
        /// It then reads each workspace's flagged record on that same calendar date. Workspaces
        /// without such a record are left out of both Hours and Recommendations.
        /// </summary>
        public async Task<AnalyserSummary> AnalyserSummary()
        {
            using WsmContext db = _contextFactory.CreateDbContext();

            // Loads every directory eagerly, then issues one query per directory plus one per
            // workspace, so the number of queries grows with the workspace total.
            var directories = db.Directories.ToList();
            var hours = new List<Hours>();
            var recomendations = new List<Hours>();

            foreach (var directory in directories)
            {
                // The Directory match keeps other directories' flagged records out, so each
                // directory gets its own reference day.
                var latestRecord = await db.Hours.OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync(x => x.Directory == directory.DirectoryId && x.DorlafenCostOptimiser == true);
                if (latestRecord is null)
                    continue;

                // Taking .Date drops the time of day, so the per-workspace lookup below matches
                // flagged records fetched at any time on that day.
                DateTime lastDate = latestRecord.DateFetched.Date;

                // Workspace ids come from DirectoryWorkspaces, so a workspace with Hours rows but
                // no DirectoryWorkspaces row under this directory is never read.
                var workspaces = await db.DirectoryWorkspaces.Where(x => x.DirectoryId == directory.DirectoryId).Select(x => x.WorkSpId).ToListAsync();
                foreach (var wsId in workspaces)
                {
                    // No ordering is applied, so when a workspace has several flagged records on
                    // the reference day the query returns whichever the database yields first.
                    var hour = await db.Hours.FirstOrDefaultAsync(x => x.WorkspaceID == wsId && x.DateFetched.Date == lastDate && x.DorlafenCostOptimiser);
                    if (hour is null)
                        continue;
                    // Integer projection: 50 billable hours on day 10 of a 30-day month gives
                    // 50/10 = 5 hours a day and 5 times 30 = 150 projected hours; against a
                    // threshold of 160 that is at or below, so a change to AUTO_STOP is suggested.
                    // Day is at least 1, so the division never hits zero, but it truncates: 59
                    // hours on day 10 also gives 5 a day.
                    if (hour.InitialMode == "ALWAYS_ON" || hour.NewMode == "ALWAYS_ON")
                    {
                        int billableHoursPerDay = hour.BillableHours / lastDate.Day;
                        int daysInMonth = DateTime.DaysInMonth(lastDate.Year, lastDate.Month);
                        int projectedUse = billableHoursPerDay * daysInMonth;

                        if (projectedUse <= hour.UsageThreshold)
                        {
                            // A record already marked "Skipped" still counts as underused, but
                            // gets the tag message in place of a mode change.
                            if (hour.ChangeReported == "Skipped")
                            {
                                var skiptag = new Hours
                                {
                                    WorkspaceID = hour.WorkspaceID,
                                    ChangeReported = $"A TAG has been added to prevent optimization.  Projected use for month is {projectedUse} hours."
                                };
                                recomendations.Add(skiptag);
                            }
                            else
                            {
                                var Change = new Hours
                                {
                                    WorkspaceID = hour.WorkspaceID,
                                    ChangeReported = $"Change Mode to AUTO_STOP.  Projected use for month is {projectedUse} hours."
                                };
                                recomendations.Add(Change);
                            }
                        }
                    }

                    // This block needs both modes to be AUTO_STOP, while the one above needs at
                    // least one ALWAYS_ON, so a workspace adds at most one recommendation.
                    // Example: 200 hours on day 20 of a 31-day month gives 10 times 31 = 310,
                    // which meets a threshold of 80 and suggests ALWAYS_ON.
                    if (hour.InitialMode == "AUTO_STOP" && hour.NewMode == "AUTO_STOP")
                    {
                        int billableHoursPerDay = hour.BillableHours / lastDate.Day;
                        int daysInMonth = DateTime.DaysInMonth(lastDate.Year, lastDate.Month);
                        int projectedUse = billableHoursPerDay * daysInMonth;

                        if (projectedUse >= hour.UsageThreshold)
                        {
                            var Change = new Hours
                            {
                                WorkspaceID = hour.WorkspaceID,
                                ChangeReported = $"Change Mode to ALWAYS_ON. Projected use for month is {projectedUse} hours."
                            };
                            recomendations.Add(Change);
                        }
                    }
                    // Each found record goes into Hours whether or not it produced a
                    // recommendation; recommendations are new Hours objects carrying only
                    // WorkspaceID and ChangeReported.
                    hours.Add(hour);
                }
            }
            var summary = new AnalyserSummary()
            {
                Hours = hours,
                Recommendations = recomendations
            };
            return summary;
        }

        /// <summary>
        /// Returns true when the directory has no workspaces at all, or when its newest Hours
        /// record, flagged or not, is dated within the last three days counting today; otherwise
        /// false. With today the 15th, a newest record on the 12th gives true, one on the 11th
        /// gives false, and no record at all gives false.
        /// </summary>
        public async Task<bool> CheckCostOptimiserForDirectory(string directory)
        {
            using WsmContext db = _contextFactory.CreateDbContext();
            // Existence check only, so tracking is switched off.
            var workspaces = await db.DirectoryWorkspaces.AsNoTracking().AnyAsync(x => x.DirectoryId == directory);

            if (workspaces is false)
            {
                return true;
            }

            var latestRecord = await db.Hours.Where(x => x.Directory == directory).OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync();

            // Compares local calendar dates: DateFetched's time part is dropped and the cutoff is
            // midnight three days before today.
            if (latestRecord != null && latestRecord.DateFetched.Date >= DateTime.Today.Date.AddDays(-3))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Asks Amazon Cost Explorer for the available SERVICE names and for the monthly blended
        /// cost of the service named by metric over roughly the last twelve months. The window
        /// starts on the first day of the month eleven months before yesterday's month and ends at
        /// yesterday, so if yesterday falls in month M the months M minus 11 through M are
        /// requested. On any failure the error is logged and the result is returned as far as it
        /// was filled, without Message being set to "OK".
        /// </summary>
        public async Task<CostHistory> CostHistory(string metric)
        {

            CostHistory result = new CostHistory();

            try
            {
                List<Dimension> additionalDimensions = new List<Dimension>();
                additionalDimensions.Add(metric);

                //setup the date range
                DateTime startDate = DateTime.Today.AddDays(-1).AddMonths(-11);
                int startMonth = startDate.Month;
                int startYear = startDate.Year;
                // Builds the start as a yyyy-MM-01 string, padding the month to two digits, so
                // month 4 becomes "04".
                string start = startYear + "-" + startMonth.ToString("00") + "-01";

                DateInterval period = new DateInterval
                {
                    Start = start,
                    End = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")
                };

                // Created with no arguments, so credentials and region come from the SDK's default
                // resolution.
                var costExplorerClient = new AmazonCostExplorerClient();

                // Lists every SERVICE value with cost and usage data in the period; these go into
                // Metrics so the caller can offer them as choices.
                GetDimensionValuesRequest request = new GetDimensionValuesRequest
                {
                    Context = "COST_AND_USAGE",
                    Dimension = "SERVICE",
                    TimePeriod = period
                };
                GetDimensionValuesResponse response = await costExplorerClient.GetDimensionValuesAsync(request);

                result.Metrics = response.DimensionValues.Select(x =>
                {
                    return x.Value;
                }).ToList();

                Amazon.CloudWatch.Model.DimensionFilter serviceFilter = new Amazon.CloudWatch.Model.DimensionFilter();
                serviceFilter.Name = "SERVICE";
                serviceFilter.Value = metric;

                List<string> values = new List<string>() { metric };
                var dim = new DimensionValues
                {
                    Key = "SERVICE",
                    Values = values
                };

                // Restricts the cost query to the one SERVICE value passed in as metric.
                var expression = new Expression
                {
                    Dimensions = dim
                };

                List<string> metrics = new List<string> { "BLENDED_COST" };
                // Monthly granularity returns one ResultsByTime entry per month, each with a
                // BLENDED_COST total.
                var request2 = new GetCostAndUsageRequest()
                {
                    TimePeriod = period,
                    Granularity = "Monthly",
                    Filter = expression,
                    Metrics = metrics
                };

                var res = await costExplorerClient.GetCostAndUsageAsync(request2);
                List<YearView> yearView = new List<YearView>();
                int order = 1;
                // Month labels are not read from the response; they come from stepping startDate
                // one month per entry, so they match only while entries arrive oldest first with
                // one per month. Date keeps yesterday's day of month, so a 15th gives the 15th of
                // each month; AddMonths clamps to a shorter month's last day, and that shortened
                // day carries on into later months.
                foreach (var item in res.ResultsByTime)
                {
                    YearView vm = new YearView
                    {
                        Order = order,
                        Month = startDate.Month,
                        Year = startDate.Year,
                        Date = startDate,
                        Cost = Math.Round(Convert.ToDecimal(item.Total.FirstOrDefault().Value.Amount), 2),
                    };
                    yearView.Add(vm);

                    startDate = startDate.AddMonths(1);
                    order++;
                }
                // Set only after every month has been converted, so "OK" marks a complete
                // YearView.
                result.Message = "OK";
                result.YearView = yearView;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching cost history " + ex.Message, "CostOptimiserService", "CostHistory", LoggingSeverity.Error, ex, LogSource.Infrastructure);
            }
            return result;
        }

        /// <summary>
        /// Fills in stored CostSummaries rows for each whole month from the month of the earliest
        /// Hours record up to, but not including, yesterday's month, then returns every stored row
        /// newest first. With the earliest record in January and yesterday in April, January,
        /// February and March are computed and April is left out. Months already stored are skipped
        /// by CostSummaryForMonth, so repeated calls only add missing months.
        /// </summary>
        public async Task<List<CostSummary>> CostSummary()
        {
            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();

                var earliestRecord = await db.Hours.OrderBy(x => x.DateFetched).FirstOrDefaultAsync();

                if (earliestRecord is null)
                {
                    return new List<CostSummary>();
                }

                // Both ends are set to the 1st so the monthly steps land exactly on month starts
                // and the less-than test stops before yesterday's month.
                var startDate = new DateTime(earliestRecord.DateFetched.Year, earliestRecord.DateFetched.Month, 1);
                var endDate = new DateTime(DateTime.Today.AddDays(-1).Year, DateTime.Today.AddDays(-1).Month, 1);

                for (var date = startDate; date < endDate; date = date.AddMonths(1))
                {
                    // Awaited one month at a time because every month shares this one context,
                    // which does not support overlapping operations; each month that gets a row is
                    // saved before the next begins.
                    await CostSummaryForMonth(db, date.Year, date.Month);
                }

                // Stored rows are not recomputed here, so a month keeps the figures it was saved
                // with even if its Hours records change later.
                return await db.CostSummaries.OrderByDescending(x => x.Year).ThenByDescending(x => x.Month).ToListAsync();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching cost summary " + ex.Message, "CostOptimiserService", "CostSummary", LoggingSeverity.Error, ex, LogSource.Infrastructure);
                // Months saved before the failure stay in the database; only the returned list is
                // empty.
                return new List<CostSummary>();
            }
        }

        /// <summary>
        /// Finds the record with the highest TotalCost on the last day of the month before the
        /// newest Hours record, then adds its DirectoryWorkspaces row and, when that row has an
        /// OsVersion, average memory and CPU use over its 24 newest Stats rows. A newest record on
        /// the 15th looks at the previous month's last day; on the 31st, AddMonths clamps to that
        /// last day when the previous month is shorter, reaching the same day. With no Hours rows,
        /// latestHours is null, the dereference throws, and the empty highlight is returned after
        /// logging.
        /// </summary>
        public async Task<CostSummaryHighlight> CostSummaryHighlight()
        {
            CostSummaryHighlight highlight = new CostSummaryHighlight();

            using WsmContext db = _contextFactory.CreateDbContext();
            try
            {
                var latestHours = await db.Hours.OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync();

                var highlightCostDate = latestHours.DateFetched.AddMonths(-1);
                var ldom = new DateTime(highlightCostDate.Year, highlightCostDate.Month, DateTime.DaysInMonth(highlightCostDate.Year, highlightCostDate.Month));

                // Only records dated exactly on that last day are considered, the same month-end
                // snapshot CostSummaryForMonth reads; with none, the highlight comes back empty.
                var highlightHours = await db.Hours.OrderByDescending(x => x.TotalCost).FirstOrDefaultAsync(x => x.DateFetched.Date == ldom.Date);

                if (highlightHours is null)
                {
                    return highlight;
                }

                // The workspace may not be found; Highlight is still set, Workspace stays null,
                // and the stats block is skipped.
                var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == highlightHours.WorkspaceID);

                highlight.Highlight = highlightHours;
                highlight.Workspace = workspace;

                if (workspace is not null && !string.IsNullOrEmpty(workspace.OsVersion))
                {
                    // Two separate synchronous queries read the same 24 newest Stats rows,
                    // matching Stats.ComputeTypeName against the workspace's ComputerName; both
                    // averages are rounded to two places below.
                    double memory = db.Stats.OrderByDescending(x => x.Updatetime).Where(x => x.ComputeTypeName == workspace.ComputerName).Take(24).Average(x => x.MemoryInUse);
                    double cpu = db.Stats.OrderByDescending(x => x.Updatetime).Where(x => x.ComputeTypeName == workspace.ComputerName).Take(24).Average(x => x.ProcessorInUse);

                    highlight.Memory = Math.Round(memory, 2);
                    highlight.CPU = Math.Round(cpu, 2);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the highlight is returned with whatever fields were
                // set before it.
                _loggingService.CreateErrorLog(ex.Message, "CostOptimiserServie", "CostSummaryHighlight", LoggingSeverity.Error, ex, LogSource.Infrastructure);
            }

            return highlight;
        }


        /// <summary>
        /// Builds one breakdown line per group from the records fetched on endOfMonth's calendar
        /// date. Each record gets a running-mode saving when the other billing mode would have cost
        /// less, or an unused saving equal to its whole cost when it had no billable hours; records
        /// whose two modes differ get neither. Groups are keyed by groupBySelector, with a null key
        /// becoming "Unknown". Any failure is logged and an empty list returned.
        /// </summary>
        public async Task<List<CostBreakdownLine>> GetCostBreakdown(DateTime endOfMonth, Func<CalculatedCostSummaryLine, string> groupBySelector)
        {
            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();

                var targetDate = endOfMonth.Date;
                var targetMonthHours = await db.Hours.Where(x => x.DateFetched.Date == targetDate).ToListAsync();

                if (!targetMonthHours.Any())
                {
                    return new List<CostBreakdownLine>();
                }

                var calculatedList = new List<CalculatedCostSummaryLine>();

                foreach (var item in targetMonthHours)
                {
                    decimal unusedSavings = 0;
                    decimal runningModeSavings = 0;

                    // Records missing either cost are logged as warnings and left out, so they add
                    // to no group's hours, cost or count.
                    if (!item.TotalCost.HasValue || !item.MonthlyCost.HasValue)
                    {
                        _loggingService.CreateErrorLog($"No Total or Monthly cost information for {item.WorkspaceID} on {targetDate:yyyy-MM-dd} type {item.BundleType}", "CostOptimiserService", "GetCostBreakdown", LoggingSeverity.Warning, null, LogSource.Infrastructure);
                        continue;
                    }

                    var billableHours = item.BillableHours;
                    decimal actualCost = item.TotalCost.Value;
                    decimal monthlyCost = item.MonthlyCost.Value;

                    // An idle record's whole cost counts as unused, so TotalCost 30 with 0 hours
                    // gives UnusedSavings 30 and contributes 0 to its group's optimised cost.
                    if (billableHours == 0)
                    {
                        runningModeSavings = 0;
                        unusedSavings = actualCost;
                    }
                    else if (item.InitialMode == "AUTO_STOP" && item.NewMode == "AUTO_STOP")
                    {
                        // AUTO_STOP billing that ran over the monthly rate saves the difference:
                        // actual 45 against monthly 35 gives 10. At or below the monthly rate both
                        // savings stay 0.
                        if (actualCost > monthlyCost)
                        {
                            runningModeSavings = actualCost - monthlyCost;
                            unusedSavings = 0;
                        }
                    }
                    else if (item.InitialMode == "ALWAYS_ON" && item.NewMode == "ALWAYS_ON")
                    {
                        // This branch also needs InitialCost and HourlyCost; a record without them
                        // is logged and left out like the ones above.
                        if (!item.InitialCost.HasValue || !item.HourlyCost.HasValue)
                        {
                            _loggingService.CreateErrorLog($"No Initial or Hourly cost information for {item.WorkspaceID} on {targetDate:yyyy-MM-dd} type {item.BundleType}", "CostOptimiserService", "GetCostBreakdown", LoggingSeverity.Warning, null, LogSource.Infrastructure);
                            continue;
                        }
                        // onHours is what hourly billing would have charged: initial 10 plus 100
                        // hours at 0.3 gives 40, and against a monthly cost of 60 the saving is
                        // 20. When onHours is at least the monthly cost there is no saving.
                        var onHours = item.InitialCost.Value + ((decimal)billableHours * item.HourlyCost.Value);
                        if (onHours < monthlyCost)
                        {
                            runningModeSavings = monthlyCost - onHours;
                            unusedSavings = 0;
                        }
                    }

                    // Both TotalCost and ActualCost take TotalCost, which the earlier check
                    // guarantees has a value, and null strings become empty, so a selector reading
                    // them returns "" and not null.
                    calculatedList.Add(new CalculatedCostSummaryLine()
                    {
                        WorkspaceID = item.WorkspaceID ?? string.Empty,
                        Region = item.Region ?? string.Empty,
                        AccountId = item.AccountId ?? string.Empty,
                        BundleType = item.BundleType ?? string.Empty,
                        BillableHours = billableHours,
                        TotalCost = item.TotalCost ?? 0,
                        ActualCost = item.TotalCost ?? 0,
                        RunningModeSavings = runningModeSavings,
                        UnusedSavings = unusedSavings
                    });
                }

                // OptimisedCost is actual cost minus both savings: a group with actual 100,
                // running-mode savings 10 and unused savings 30 shows 60. Count is the number of
                // records kept in the group.
                return calculatedList
                     .GroupBy(x => groupBySelector(x) ?? "Unknown")
                     .Select(g => new CostBreakdownLine
                     {
                         GroupedBy = g.Key,
                         TotalHours = g.Sum(x => x.BillableHours),
                         ActualCost = g.Sum(x => x.ActualCost),
                         RunningModeSavings = g.Sum(x => x.RunningModeSavings),
                         UnusedSavings = g.Sum(x => x.UnusedSavings),
                         OptimisedCost = g.Sum(x => x.ActualCost) - (g.Sum(x => x.RunningModeSavings) + g.Sum(x => x.UnusedSavings)),
                         Count = g.Count()
                     })
                     .ToList();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching cost breakdown " + ex.Message, "CostOptimiserService", "GetCostBreakdown", LoggingSeverity.Error, ex, LogSource.Infrastructure);
                return new List<CostBreakdownLine>();
            }
        }

        /// <summary>
        /// Same savings rules as the overload above, with these differences: an extra filter runs
        /// before grouping, missing costs count as zero rather than dropping the record, and only a
        /// failure while processing one record is caught, which logs it and drops that record.
        /// Errors from the database query reach the caller, and a null group key forms its own
        /// group instead of becoming "Unknown".
        /// </summary>
        public async Task<List<CostBreakdownLine>> GetCostBreakdown(DateTime endOfMonth, Func<CalculatedCostSummaryLine, bool> filterBySelector, Func<CalculatedCostSummaryLine, string> groupBySelector)
        {
            using WsmContext db = _contextFactory.CreateDbContext();

            var targetMonthHours = await db.Hours.Where(x => x.DateFetched.Date == endOfMonth.Date).ToListAsync();

            if (!targetMonthHours.Any())
            {
                return new List<CostBreakdownLine>();
            }

            var calculatedList = new List<CalculatedCostSummaryLine>();

            foreach (var item in targetMonthHours)
            {
                try
                {
                    decimal runningModeSavings = decimal.Zero;
                    decimal unusedSavings = decimal.Zero;

                    if (item.BillableHours == 0)
                    {
                        unusedSavings = item.TotalCost ?? 0;
                    }
                    else
                    {
                        if (item.InitialMode == "AUTO_STOP" && item.NewMode == "AUTO_STOP")
                        {
                            // A lifted comparison on nullable decimals is false when either side
                            // is null, so a missing TotalCost or MonthlyCost yields no saving.
                            if (item.TotalCost > item.MonthlyCost)
                            {
                                runningModeSavings = (item.TotalCost ?? 0) - (item.MonthlyCost ?? 0);
                            }
                        }
                        else if (item.InitialMode == "ALWAYS_ON" && item.NewMode == "ALWAYS_ON")
                        {
                            // Multiplication binds tighter than ??, so a missing HourlyCost makes
                            // the product null and it becomes 0; a missing InitialCost also counts
                            // as 0. With only InitialCost 10 known, onHours is 10.
                            var onHours = (item.InitialCost ?? decimal.Zero) + (item.BillableHours * item.HourlyCost ?? 0);

                            // A missing MonthlyCost counts as 0, so onHours falls below it only
                            // when onHours is negative.
                            if (onHours < (item.MonthlyCost ?? 0))
                            {
                                runningModeSavings = (item.MonthlyCost ?? 0) - onHours;
                            }
                        }
                    }


                    // Unlike the other overload, null strings pass through unchanged, so a
                    // selector may return null keys.
                    calculatedList.Add(new CalculatedCostSummaryLine()
                    {
                        WorkspaceID = item.WorkspaceID,
                        Region = item.Region,
                        AccountId = item.AccountId,
                        BundleType = item.BundleType,
                        BillableHours = item.BillableHours,
                        TotalCost = item.TotalCost ?? 0,
                        ActualCost = item.TotalCost ?? 0,
                        RunningModeSavings = runningModeSavings,
                        UnusedSavings = unusedSavings
                    });
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Error processing hour data " + ex.Message, "CostOptimiserService", "GetCostBreakdown", LoggingSeverity.Error, ex, LogSource.Infrastructure);

                }
            }

            // The filter sees the computed lines, so it can test savings as well as the
            // identifying fields.
            var result = calculatedList
                     .Where(filterBySelector)
                     .GroupBy(groupBySelector)
                     .Select(g => new CostBreakdownLine
                     {
                         GroupedBy = g.Key,
                         TotalHours = g.Sum(x => x.BillableHours),
                         ActualCost = g.Sum(x => x.ActualCost),
                         RunningModeSavings = g.Sum(x => x.RunningModeSavings),
                         UnusedSavings = g.Sum(x => x.UnusedSavings),
                         OptimisedCost = g.Sum(x => x.ActualCost) - (g.Sum(x => x.RunningModeSavings) + g.Sum(x => x.UnusedSavings)),
                         Count = g.Count()
                     })
                     .ToList();

            return result;
        }

        /// <summary>
        /// Returns one page of the newest Hours record per role-allowed workspace, narrowed by
        /// search, plus the total match count. Records are ranked, classified and filtered in SQL;
        /// the page is then turned into display rows in C#, several fields of which are HTML
        /// fragments. Page numbers below 1 become 1 and a non-positive size becomes 15, so page 3
        /// with 15 rows gives offset 30.
        /// </summary>
        public async Task<WsmPaginatedResponse<CostOptimisationHoursDto>> GetAnalysisHourData(CostOptimiserDataRequest request)
        {


            WsmPaginatedResponse<CostOptimisationHoursDto> response = new WsmPaginatedResponse<CostOptimisationHoursDto>();

            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                // A null filter or search becomes "", which the SQL treats as no search; otherwise
                // the term is trimmed and lowercased to match the LOWER(...) columns.
                string search = request.Filter?.Search?.Trim().ToLower() ?? "";
                string allowedWorkspaceIds = await GetRoleFilteredWorkspaceIds(db, request.Username);

                int page = request.PageNumber <= 0 ? 1 : request.PageNumber;
                int limit = request.RecordsDisplayed <= 0 ? 15 : request.RecordsDisplayed;
                int offset = (page - 1) * limit;

                // Shared CTE prefix for the page and the count, so both see the same rows.
                // RankedHours numbers each allowed workspace's records newest first, Id breaking
                // ties, and LatestHours keeps row 1. EfficiencyStatus uses a float projection: 90
                // hours on day 15 of a 30-day month gives 180. An ALWAYS_ON record at or below
                // threshold is Underused only from the 10th of the server's current month; any
                // other record is Overused once actual hours pass the threshold, or once the
                // projection does from the 10th. Search also matches tag values.
                string baseQuery = @"
                        WITH RankedHours AS (
                            SELECT
                                h.WorkspaceID,
                                h.InitialMode,
                                h.BillableHours,
                                ABS(h.Saving) AS Saving,
                                h.UsageThreshold,
                                h.ChangeReported,
                                h.DateFetched,
                                h.NewMode,
                                h.MonthlyCost,
                                h.TotalCost,
                                h.Directory,
                                dw.UserName,
                                dw.ComputeTypeName,
                                ROW_NUMBER() OVER (
                                    PARTITION BY h.WorkspaceID
                                    ORDER BY h.DateFetched DESC, h.Id DESC
                                ) AS RowNumber
                            FROM Hours h
                            JOIN DirectoryWorkspaces dw
                                ON h.WorkspaceID = dw.WorkSpId
                            WHERE dw.WorkSpId IN (
                                SELECT [value]
                                FROM STRING_SPLIT(@AllowedWorkspaceIds, ',')
                            )
                        ),
                        LatestHours AS (
                            SELECT
                                rh.WorkspaceID,
                                rh.InitialMode,
                                rh.BillableHours,
                                rh.Saving,
                                rh.UsageThreshold,
                                rh.ChangeReported,
                                rh.DateFetched,
                                rh.NewMode,
                                rh.MonthlyCost,
                                rh.TotalCost,
                                rh.Directory,
                                rh.UserName,
                                rh.ComputeTypeName,
                                CASE 
                                    WHEN rh.InitialMode = 'ALWAYS_ON' OR rh.NewMode = 'ALWAYS_ON' THEN 
                                        CASE
                                            WHEN (
                                                (CAST(rh.BillableHours AS FLOAT) / DAY(CAST(rh.DateFetched AS datetime))) 
                                                * DAY(EOMONTH(CAST(rh.DateFetched AS datetime)))
                                            ) <= rh.UsageThreshold 
                                            AND DAY(GETDATE()) >= 10 
                                            THEN 'Underused'
                                            ELSE 'Optimized'
                                        END
                                    ELSE
                                        CASE
                                            WHEN rh.BillableHours > rh.UsageThreshold THEN 'Overused'
                                            WHEN (
                                                (CAST(rh.BillableHours AS FLOAT) / DAY(CAST(rh.DateFetched AS datetime))) 
                                                * DAY(EOMONTH(CAST(rh.DateFetched AS datetime)))
                                            ) > rh.UsageThreshold 
                                            AND DAY(GETDATE()) >= 10 
                                            THEN 'Overused'
                                            ELSE 'Optimized'
                                        END
                                END AS EfficiencyStatus
                            FROM RankedHours rh
                            WHERE rh.RowNumber = 1
                        ),
                        FilteredHours AS (
                            SELECT lh.*
                            FROM LatestHours lh
                            WHERE
                            (
                                @Search = ''
                                OR LOWER(lh.WorkspaceID) LIKE '%' + @Search + '%'
                                OR LOWER(lh.EfficiencyStatus) LIKE '%' + @Search + '%'
                                OR LOWER(lh.InitialMode) LIKE '%' + @Search + '%'
                                OR LOWER(lh.UserName) LIKE '%' + @Search + '%'
                                OR LOWER(lh.ComputeTypeName) LIKE '%' + @Search + '%'
                                OR LOWER(lh.Directory) LIKE '%' + @Search + '%'
                                OR EXISTS (
                                    SELECT 1
                                    FROM Tags t
                                    JOIN DirectoryWorkspaces dw2
                                        ON dw2.DirectoryWorkspaceId = t.DirectoryWorkspaceId
                                    WHERE dw2.WorkSpId = lh.WorkspaceID
                                      AND LOWER(t.TagValue) LIKE '%' + @Search + '%'
                                )
                            )
                        )
                        ";

                // Ordering by Directory, UserName and WorkspaceID fixes the order OFFSET and FETCH
                // page through; each workspace appears once, so WorkspaceID makes the order
                // unique.
                string query = baseQuery + @"
                        SELECT
                            fh.WorkspaceID,
                            fh.InitialMode,
                            fh.BillableHours,
                            fh.Saving,
                            fh.UsageThreshold,
                            fh.ChangeReported,
                            fh.DateFetched,
                            fh.NewMode,
                            fh.MonthlyCost,
                            fh.TotalCost,
                            fh.Directory,
                            fh.UserName,
                            fh.ComputeTypeName,
                            fh.EfficiencyStatus
                        FROM FilteredHours fh
                        ORDER BY
                            fh.Directory ASC,
                            fh.UserName ASC,
                            fh.WorkspaceID ASC
                        OFFSET @Offset ROWS
                        FETCH NEXT @Limit ROWS ONLY;";

                // The single column is named Value because SqlQueryRaw<int> reads a scalar result
                // from a column of that name.
                string countQuery = baseQuery + @"
                        SELECT COUNT(1) AS [Value]
                        FROM FilteredHours;";

                // Each query gets its own SqlParameter objects, because one SqlParameter cannot
                // belong to two commands' parameter collections.
                List<CostOptimisationHoursRawDto> hours = await db.Database
                    .SqlQueryRaw<CostOptimisationHoursRawDto>(
                        query,
                        new Microsoft.Data.SqlClient.SqlParameter("@Search", search),
                        new Microsoft.Data.SqlClient.SqlParameter("@Offset", offset),
                        new Microsoft.Data.SqlClient.SqlParameter("@Limit", limit),
                        new Microsoft.Data.SqlClient.SqlParameter("@AllowedWorkspaceIds", allowedWorkspaceIds))
                    .ToListAsync();

                List<int> count = await db.Database
                    .SqlQueryRaw<int>(
                        countQuery,
                        new Microsoft.Data.SqlClient.SqlParameter("@Search", search),
                        new Microsoft.Data.SqlClient.SqlParameter("@AllowedWorkspaceIds", allowedWorkspaceIds))
                    .ToListAsync();

                // Recomputes the projection in C# from the raw row: 90 hours on day 15 of a 30-day
                // month with threshold 160 gives 6 hours a day, 180 projected, a bar width of
                // 56.25 percent, usage 56.25 percent and projected usage 112.5 percent.
                // DateFetched.Day is at least 1, so the zero guard never applies, and a threshold
                // of 0 sets every percentage to 0.
                List<CostOptimisationHoursDto> mapped = hours.Select(x =>
                {
                    double hours = Convert.ToDouble(x.BillableHours);
                    double threshold = Convert.ToDouble(x.UsageThreshold);

                    int monthDays = x.DateFetched.Day;
                    int daysInMonth = DateTime.DaysInMonth(x.DateFetched.Year, x.DateFetched.Month);

                    double averageDayHours = monthDays > 0 ? hours / monthDays : 0;
                    double projected = averageDayHours * daysInMonth;

                    // Capped at 100 because it sets the progress bar width; usagePercentage is not
                    // capped, so the Overused label can read above 100.
                    double percentage = threshold > 0
                        ? Math.Min((hours / threshold) * 100, 100)
                        : 0;

                    double usagePercentage = threshold > 0 ? (hours / threshold) * 100 : 0;
                    double usageProjectedPercentage = threshold > 0 ? (projected / threshold) * 100 : 0;

                    bool isAO = x.InitialMode == "ALWAYS_ON" || x.NewMode == "ALWAYS_ON";
                    // Uses today's day, as the SQL status does, while Saving below checks
                    // yesterday's day and SuggestedChange checks the record's own day, so around
                    // the 10th these can disagree.
                    bool isAfterDay9 = DateTime.Today.Day >= 10;

                    // Projection repeats the classification as badges: ALWAYS_ON is Underused when
                    // the projection is strictly below threshold from the 10th on; otherwise hours
                    // above threshold give a red Overused with the actual percentage, and a
                    // projection above it from the 10th gives a yellow Overused with the projected
                    // percentage. SuggestedChange uses at-or-below and at-or-above tests with no
                    // check on today, giving "Skipped", a wait-for-10-days note for records from
                    // before the 10th, or a direction of change. Cost shows MonthlyCost for
                    // ALWAYS_ON and TotalCost otherwise.
                    var obj = new CostOptimisationHoursDto()
                    {
                        WorkspaceId = x.WorkspaceID,
                        Username = x.UserName,
                        ComputeTypeName = x.ComputeTypeName,
                        InitialMode = x.InitialMode,
                        BillableHours = $@"<div class='d-flex align-items-center flex-column w-100'>
                            <div class='d-flex justify-content-between fw-bold text-info w-100 mt-auto mb-1'>
                                <span>{x.BillableHours} / {x.UsageThreshold}</span>
                            </div>
                            <div class='h-8px mx-3 w-100 bg-light rounded'>
                                <div class='bg-info rounded h-8px' role='progressbar' style='width: {percentage}%;' aria-valuenow='{percentage}' aria-valuemin='0' aria-valuemax='100'></div>
                            </div>
                        </div>",
                        UsuageThreshold = x.UsageThreshold,
                        ChangeReported = x.ChangeReported,
                        AverageDayHours = averageDayHours,
                        ProjectedHours = projected,
                        NewMode = x.NewMode,
                        Cost = isAO ? "$" + x.MonthlyCost.ToString() : "$" + x.TotalCost.ToString(),
                        Saving = DateTime.Today.AddDays(-1).Day >= 10 ? x.Saving.HasValue ? $"${x.Saving}" : "-" : $"<span title=\"Please allow 10 days for accurate projections\"><i class=\"fa-solid fa-circle-exclamation text-muted me-2\"></i>More data needed</span>",
                        Directory = x.Directory,
                        Projection = isAO
                            ? projected < threshold && isAfterDay9
                                ? $"<span class=\"badge badge-danger flex-shrink-0 align-self-center py-3 px-4 fs-7\"><i class=\"fa-solid fa-cloud-xmark text-white me-2 fs-6\"></i>Underused - {(int)percentage}%</span>"
                                : "<span class=\"badge badge-success flex-shrink-0 align-self-center py-3 px-4 fs-7\"><i class=\"fa-solid fa-cloud-check text-white me-2 fs-6\"></i>Optimized</span>"
                            : hours > threshold
                                ? $"<span class=\"badge badge-danger flex-shrink-0 align-self-center py-3 px-4 fs-7\"><i class=\"fa-solid fa-cloud-xmark text-white me-2 fs-6\"></i>Overused - {(int)usagePercentage}%</span>"
                                : projected > threshold && isAfterDay9
                                    ? $"<span class=\"badge badge-warning text-dark flex-shrink-0 align-self-center py-3 px-4 fs-7\"><i class=\"fa-solid fa-cloud-xmark text-dark me-2 fs-6\"></i>Overused - {(int)usageProjectedPercentage}%</span>"
                                    : "<span class=\"badge badge-success flex-shrink-0 align-self-center py-3 px-4 fs-7\"><i class=\"fa-solid fa-cloud-check text-white me-2 fs-6\"></i>Optimized</span>",
                        SuggestedChange = isAO && projected <= threshold
                            ? x.ChangeReported == "Skipped" ? "Skipped" : x.DateFetched.Day < 10 ? "Possible change. Allow 10 days for accurate projections." : "Change from ALWAYS_ON to AUTO_STOP"
                            : x.InitialMode == "AUTO_STOP" && x.NewMode == "AUTO_STOP" && projected >= threshold
                                ? x.DateFetched.Day < 10 ? "Possible change. Allow 10 days for accurate projections." : "Change from AUTO_STOP to ALWAYS_ON"
                                : "No Change"
                    };

                    return obj;
                }).ToList();

                // RecordsDisplayed echoes the requested page size, not the number of rows returned
                // on this page.
                response.TotalRecords = count.FirstOrDefault();
                response.RecordsDisplayed = limit;
                response.Result = mapped;
            }
            catch (Exception ex)
            {
                // On failure the response keeps its defaults and the error is logged.
                _loggingService.CreateErrorLog("Error analysing hours " + ex.Message, "CostOptimiserService", "GetAnalysisHourData", LoggingSeverity.Error, ex, LogSource.Infrastructure);
            }

            return response;
        }

        /// <summary>
        /// Uses the latest record date per directory across all records, without the
        /// DorlafenCostOptimiser flag used by AnalyserSummary. It applies the same projection and
        /// thresholds and keeps only workspaces the user's role allows.
        /// </summary>
        public async Task<List<CostOptimisationRecommendationDto>> GetAnalysisRecommendationData(string username)
        {
            // Stays empty if the query fails.
            List<CostOptimisationRecommendationDto> allRecommendations = new List<CostOptimisationRecommendationDto>();

            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                string allowedWorkspaceIds = await GetRoleFilteredWorkspaceIds(db, username);

                // LastRecords is computed before the role filter, so a directory's reference day
                // can come from a workspace the user may not see. The messages match those built
                // in AnalyserSummary, and the WHERE repeats the CASE conditions, so every returned
                // row carries a message. AND binds tighter than OR, so the filter reads as the
                // ALWAYS_ON case or the AUTO_STOP case.
                string query = @"WITH LastRecords AS (
                    SELECT 
                        h.Directory,
                        MAX(h.DateFetched) AS LastDateFetched
                    FROM 
                        Hours h
                    GROUP BY 
                        h.Directory
                ),
                WorkspaceHours AS (
                    SELECT 
                        dw.DirectoryId,
                        dw.WorkSpId,
                        h.WorkspaceID,
                        h.BillableHours,
                        h.DateFetched,
                        h.InitialMode,
                        h.NewMode,
                        h.UsageThreshold,
                        h.ChangeReported
                    FROM 
                        DirectoryWorkspaces dw
                    INNER JOIN 
                        Hours h ON dw.WorkSpId = h.WorkspaceID
                    INNER JOIN 
                        LastRecords lr ON h.Directory = lr.Directory AND CONVERT(date, h.DateFetched) = CONVERT(date, lr.LastDateFetched)
                    WHERE dw.WorkSpId IN (
                        SELECT [value]
                        FROM STRING_SPLIT(@AllowedWorkspaceIds, ',')
                    )
                ),
                AnalysisData AS (
                    SELECT 
                        wh.WorkspaceID,
                        wh.InitialMode,
                        wh.NewMode,
                        wh.UsageThreshold,
                        wh.ChangeReported,
                        wh.BillableHours,
                        wh.BillableHours / DAY(wh.DateFetched) AS MonthUseToDate,
                        DAY(EOMONTH(wh.DateFetched)) AS DaysInMonth,
                        (wh.BillableHours / DAY(wh.DateFetched)) * DAY(EOMONTH(wh.DateFetched)) AS ProjectedUse
                    FROM 
                        WorkspaceHours wh
                )
                SELECT 
                    ad.WorkspaceID,
                    CASE
                        WHEN (ad.InitialMode = 'ALWAYS_ON' OR ad.NewMode = 'ALWAYS_ON') AND ad.ProjectedUse <= ad.UsageThreshold THEN
                            CASE 
                                WHEN ad.ChangeReported = 'Skipped' THEN 'A TAG has been added to prevent optimization.  Projected use for month is ' + CAST(ad.ProjectedUse AS VARCHAR) + ' hours.'
                                ELSE 'Change Mode to AUTO_STOP.  Projected use for month is ' + CAST(ad.ProjectedUse AS VARCHAR) + ' hours.'
                            END
                        WHEN ad.InitialMode = 'AUTO_STOP' AND ad.NewMode = 'AUTO_STOP' AND ad.ProjectedUse >= ad.UsageThreshold THEN
                            'Change Mode to ALWAYS_ON. Projected use for month is ' + CAST(ad.ProjectedUse AS VARCHAR) + ' hours.'
                        ELSE NULL
                    END AS ChangeReported
                FROM 
                    AnalysisData ad
                WHERE 
                    (ad.InitialMode = 'ALWAYS_ON' OR ad.NewMode = 'ALWAYS_ON') AND ad.ProjectedUse <= ad.UsageThreshold
                    OR (ad.InitialMode = 'AUTO_STOP' AND ad.NewMode = 'AUTO_STOP' AND ad.ProjectedUse >= ad.UsageThreshold)
                ";

                // The two result columns are mapped onto the DTO's properties by name.
                allRecommendations = await db.Database.
                    SqlQueryRaw<CostOptimisationRecommendationDto>(
                    query, 
                    new Microsoft.Data.SqlClient.SqlParameter("@AllowedWorkspaceIds", allowedWorkspaceIds))
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching recommendations " + ex.Message, "CostOptimiserService", "GetAnalysisRecommendationData", LoggingSeverity.Error, ex, LogSource.Infrastructure);
            }

            return allRecommendations;
        }

        /// <summary>
        /// Counts each allowed workspace's newest record into four categories, always returning all
        /// four in the order Optimised, Underused, Overused, Projected Overused. The CASE takes the
        /// first match, so an AUTO_STOP record with 200 hours against a threshold of 80 is Overused
        /// even though its projection is also over. Projected Overused and Underused apply only
        /// from the 10th of the server's current month; everything else is Optimised.
        /// </summary>
        public async Task<List<CostOptimiserEfficiencyStat>> GetEfficiencyStats(string username)
        {
            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                string allowedWorkspaceIds = await GetRoleFilteredWorkspaceIds(db, username);

                // LatestDates keeps the exact newest DateFetched per workspace, so two records
                // sharing that timestamp are both counted. CategoryList is left-joined so a
                // category with no workspaces still appears, and COUNT over the nullable
                // WorkspaceID gives it 0.
                string query = @"
                    WITH LatestDates AS (
                        SELECT 
                            dw.WorkSpId,
                            MAX(h.DateFetched) AS LatestDate
                        FROM 
                            DirectoryWorkspaces dw
                        JOIN 
                            Hours h ON dw.WorkSpId = h.WorkspaceID
                        WHERE dw.WorkSpId IN (
                            SELECT [value]
                            FROM STRING_SPLIT(@AllowedWorkspaceIds, ',')
                        )
                        GROUP BY 
                            dw.WorkSpId
                    ),
                    LatestHours AS (
                        SELECT 
                            h.WorkspaceID,
                            h.InitialMode,
                            h.BillableHours,
                            h.UsageThreshold,
                            h.ChangeReported,
                            h.DateFetched,
                            h.NewMode,
                            dw.UserName,
                            dw.ComputeTypeName,
                            -- Helper fields
                            CAST(h.BillableHours AS FLOAT) / DAY(CAST(h.DateFetched AS datetime)) AS AverageDayHours,
                            (CAST(h.BillableHours AS FLOAT) / DAY(CAST(h.DateFetched AS datetime))) * DAY(EOMONTH(CAST(h.DateFetched AS datetime))) AS ProjectedHours
                        FROM 
                            Hours h
                        JOIN 
                            LatestDates ld ON h.WorkspaceID = ld.WorkSpId AND h.DateFetched = ld.LatestDate
                        JOIN 
                            DirectoryWorkspaces dw ON h.WorkspaceID = dw.WorkSpId
                    ),
                    Categorized AS (
                        SELECT 
                            lh.WorkspaceID,
                            CASE
                                -- OVERUSED: AUTO_STOP and BillableHours > UsageThreshold
                                WHEN (lh.InitialMode = 'AUTO_STOP' AND lh.NewMode = 'AUTO_STOP' AND lh.BillableHours > lh.UsageThreshold) THEN 'Overused'
			                    WHEN (lh.InitialMode = 'AUTO_STOP' AND lh.NewMode = 'AUTO_STOP' AND lh.ProjectedHours > lh.UsageThreshold  AND DAY(GETDATE()) >= 10) THEN 'Projected Overused'
			                    WHEN ((lh.InitialMode = 'ALWAYS_ON' OR lh.NewMode = 'ALWAYS_ON') AND lh.ProjectedHours < lh.UsageThreshold AND DAY(GETDATE()) >= 10) THEN 'Underused'            
                                ELSE 'Optimised'
                            END AS Category
                        FROM 
                            LatestHours lh
                    ),
                    CategoryList AS (
                        SELECT 1 AS SortOrder, 'Optimised' AS Category
                        UNION ALL SELECT 2, 'Underused'
                        UNION ALL SELECT 3, 'Overused'    
			            UNION ALL SELECT 4, 'Projected Overused'
                    )
                    SELECT 
                        cl.Category,
                        ISNULL(COUNT(c.WorkspaceID), 0) AS Total
                    FROM 
                        CategoryList cl
                    LEFT JOIN 
                        Categorized c ON cl.Category = c.Category
                    GROUP BY 
                        cl.Category, cl.SortOrder
                    ORDER BY 
                        cl.SortOrder;";

                List<CostOptimiserEfficiencyStat> slist = await db.Database.
                    SqlQueryRaw<CostOptimiserEfficiencyStat>(query,
                    new Microsoft.Data.SqlClient.SqlParameter("@AllowedWorkspaceIds", allowedWorkspaceIds))
                    .ToListAsync();

                return slist;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching efficiency stats " + ex.Message, "CostOptimiserService", "GetEfficiencyStats", LoggingSeverity.Error, ex, LogSource.Infrastructure);
                return new List<CostOptimiserEfficiencyStat>();
            }
        }

        /// <summary>
        /// Counts role-allowed workspaces per ComputeTypeName, ordered by name, in the same
        /// Category and Total shape as the efficiency stats; Hours records are not read.
        /// </summary>
        public async Task<List<CostOptimiserEfficiencyStat>> GetComputeStats(string username)
        {
            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();

                IQueryable<DirectoryWorkspace> query = db.DirectoryWorkspaces.AsQueryable();

                DirectoryWorkspaceRoleFilter filter = new DirectoryWorkspaceRoleFilter(db);
                query = filter.FilterQuery(query, username);

                // Grouping and counting run in the database, since the query stays IQueryable
                // until ToListAsync.
                List<CostOptimiserEfficiencyStat> slist = await query
                                                        .GroupBy(x => x.ComputeTypeName)
                                                        .Select(x => new CostOptimiserEfficiencyStat()
                                                        {
                                                            Category = x.Key,
                                                            Total = x.Count()
                                                        }).OrderBy(x => x.Category).ToListAsync();

                return slist;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching stats " + ex.Message, "CostOptimiserService", "GetComputeStats", LoggingSeverity.Error, ex, LogSource.Infrastructure);
                return new List<CostOptimiserEfficiencyStat>();
            }
        }

        /// <summary>
        /// Computes and stores one CostSummaries row for the given month unless one already exists,
        /// reading only records fetched on the month's last day, such as the 29th for month 2 of a
        /// leap year. When that day has no records nothing is saved, so a later call tries the
        /// month again.
        /// </summary>
        private async Task CostSummaryForMonth(WsmContext db, int year, int month)
        {
            if (!await db.CostSummaries.AnyAsync(x => x.Month == month && x.Year == year))
            {
                int daysInMonth = DateTime.DaysInMonth(year, month);
                DateTime dateFetched = new DateTime(year, month, daysInMonth);

                List<Hours> monthHours = await db.Hours.Where(x => x.DateFetched.Date == dateFetched).ToListAsync();

                if (!monthHours.Any())
                {
                    return;
                }

                // AutoChanged counts records whose initial and new modes differ; Hourly and
                // Monthly count new modes AUTO_STOP and ALWAYS_ON. Orphaned, Disabled and
                // ChangePending count all DirectoryWorkspaces as they stand at the time of the
                // call, not as they were in that month.
                CostSummary costSummary = new CostSummary
                {
                    Year = year,
                    Month = month,
                    AutoChanged = monthHours.Where(x => x.InitialMode != x.NewMode).Count(),
                    ActualCost = monthHours.Sum(x => x.TotalCost),
                    TotalHours = monthHours.Sum(x => x.BillableHours),
                    WorkSpaces = monthHours.Count(),
                    Hourly = monthHours.Count(x => x.NewMode == "AUTO_STOP"),
                    Monthly = monthHours.Count(x => x.NewMode == "ALWAYS_ON"),
                    AutoStopHours = monthHours.Where(x => x.NewMode == "AUTO_STOP").Sum(x => x.BillableHours),
                    Orphaned = await db.DirectoryWorkspaces.Where(x => x.Orphaned == true).CountAsync(),
                    Disabled = await db.DirectoryWorkspaces.Where(x => x.ADEnabled == false).CountAsync(),
                    ChangePending = await db.DirectoryWorkspaces.Where(x => x.AutoChangePending == true).CountAsync()
                };

                // NotOptimised starts from the pending-change count and rises by one for each
                // record below that carries a saving.
                costSummary.NotOptimised = costSummary.ChangePending;
                costSummary.Savings = decimal.Zero;

                // Same saving rules as GetCostBreakdown, worked in nullable arithmetic: a missing
                // InitialCost or HourlyCost makes onHours null, the comparison false, and no
                // saving is added. A zero-hour record adds to NotOptimised even when its TotalCost
                // is missing.
                foreach (var hour in monthHours)
                {
                    if (hour.BillableHours == 0)
                    {
                        costSummary.Savings += (hour.TotalCost ?? decimal.Zero);
                        costSummary.NotOptimised++;
                    }
                    else
                    {
                        if (hour.InitialMode == "AUTO_STOP" && hour.NewMode == "AUTO_STOP")
                        {
                            if (hour.TotalCost > hour.MonthlyCost)
                            {
                                costSummary.Savings += hour.TotalCost - hour.MonthlyCost;
                                costSummary.NotOptimised++;
                            }
                        }
                        else if (hour.InitialMode == "ALWAYS_ON" && hour.NewMode == "ALWAYS_ON")
                        {
                            var onHours = hour.InitialCost + (hour.BillableHours * hour.HourlyCost);

                            if (onHours < hour.MonthlyCost)
                            {
                                costSummary.Savings += hour.MonthlyCost - onHours;
                                costSummary.NotOptimised++;
                            }
                        }
                    }
                }

                // Calculate the total cost (actual - savings) and save it, because it cannot be calculated later when the current record is updated, due to complex logic above.
                costSummary.OptimisedCost = costSummary.ActualCost - costSummary.Savings;

                // Saved right away, so each month is committed on its own; a failure in a later
                // month leaves earlier months stored.
                await db.CostSummaries.AddAsync(costSummary);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Sums, per calendar month, the MonthlyCost of each allowed workspace's newest record in
        /// that month, whatever its mode. A workspace with records on the 10th and 28th contributes
        /// only the 28th's MonthlyCost. Only records from the last 12 months up to the server's
        /// current time count, so the oldest month may be cut short. Months sort newest first
        /// because the yyyy-MM key sorts like the calendar, and MonthDisplay gives a three-letter
        /// month and two-digit year.
        /// </summary>
        public async Task<List<CostOptimiserMonthCost>> GetMonthlyCost(string username)
        {
            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                string allowedWorkspaceIds = await GetRoleFilteredWorkspaceIds(db, username);

                string query = @"
                WITH MonthlyLatest AS (
                    SELECT
                        h.WorkspaceID,
                        FORMAT(h.DateFetched, 'yyyy-MM') AS [Month],
                        MAX(h.DateFetched) AS LatestDateInMonth
                    FROM Hours h
                    INNER JOIN DirectoryWorkspaces dw
                        ON h.WorkspaceID = dw.WorkSpId
                    WHERE h.DateFetched >= DATEADD(MONTH, -12, GETDATE())
                      AND dw.WorkSpId IN (
                          SELECT [value]
                          FROM STRING_SPLIT(@AllowedWorkspaceIds, ',')
                      )
                    GROUP BY
                        h.WorkspaceID,
                        FORMAT(h.DateFetched, 'yyyy-MM')
                ),
                MonthlySpend AS (
                    SELECT 
                        h.WorkspaceID,
                        FORMAT(h.DateFetched, 'yyyy-MM') AS [Month],
                        FORMAT(h.DateFetched, 'MMM yy') AS MonthDisplay,
                        ISNULL(h.MonthlyCost, 0) AS MonthlyCost
                    FROM Hours h
                    INNER JOIN MonthlyLatest ml 
                        ON h.WorkspaceID = ml.WorkspaceID 
                        AND FORMAT(h.DateFetched, 'yyyy-MM') = ml.[Month]
                        AND h.DateFetched = ml.LatestDateInMonth
                )
                SELECT 
                    ms.[Month],
                    ISNULL(ms.MonthDisplay, '') AS MonthDisplay,
                    CAST(ISNULL(SUM(ISNULL(ms.MonthlyCost, 0)), 0) AS decimal(18,2)) AS TotalSpend
                FROM MonthlySpend ms
                GROUP BY 
                    ms.[Month],
                    ms.MonthDisplay
                ORDER BY 
                    ms.[Month] DESC";

                List<CostOptimiserMonthCost> result = await db.Database.
                    SqlQueryRaw<CostOptimiserMonthCost>(
                    query,
                    new Microsoft.Data.SqlClient.SqlParameter("@AllowedWorkspaceIds", allowedWorkspaceIds))
                    .ToListAsync();

                return result;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error fetching monthly cost " + ex.Message, "CostOptimiserService", "GetMonthlyCost", LoggingSeverity.Error, ex, LogSource.Infrastructure);
                return new List<CostOptimiserMonthCost>();
            }
        }
    }
}
