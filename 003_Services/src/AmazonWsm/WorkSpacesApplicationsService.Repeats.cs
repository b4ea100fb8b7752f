// Repeats of WorkSpacesApplicationsService members kept out of the build (Services.csproj): each
// is the same job as a member that compiles and that the callers and compiled views use —
// SummariseUsage as GetApplicationUsageAsync, SessionCrashes as GetCrashesAsync, History as
// GetHistoryAsync, Costs as GetCostsAsync, UserCost as GetUserCostAsync — written against tables,
// fields and services that exist nowhere here.
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Amazon.CloudWatch.Model;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.Pricing;
using Amazon.Pricing.Model;
using Amazon.ResourceGroupsTaggingAPI.Model;
using Models;
using Models.Context;
using Microsoft.AspNetCore.Http;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Services.AmazonWsm;

public partial class WorkSpacesApplicationsService
{
    /// <summary>
    /// Keeps only rows whose Easygid is named "Application" and whose key is exactly "Application"
    /// or begins "Application.". Each key serves as both selectors, each value is rounded to a
    /// whole count, ApplicationsUsageMetric.Business.Key is passed on, and the page is not ordered
    /// by count.
    /// </summary>
    private static Task<ApplicationsUsageSummary> SummariseUsage(
        IQueryable<UsageRow> rows, int page, int pageSize, CancellationToken ct)
    {
        // The dot matters: "ApplicationCrash.Word" starts with "Application" but not with
        // "Application.", so crash rows stay out of usage; SessionCrashes counts those instead.
        var query = rows.Where(s =>
            s.Easygid.Name == "Application" &&
            (s.Key == "Application" || s.Key.StartsWith("Application.")));
        // AwayFromZero turns 2.5 into 3 and -2.5 into -3, where the default banker's rounding
        // would give 2 and -2.
        return PageMetrics(
            query.Select(s => new { s.Key, s.Value, s.Unit, s.SeriesName, s.RecordedAt }),
            s => s.Key, s => s.Key,
            s => (long)Math.Round(s.Value, MidpointRounding.AwayFromZero),
            s => s.Unit, s => s.SeriesName, s => s.RecordedAt,
            ApplicationsUsageMetric.Business.Key,
            page, pageSize, orderByCount: false, ct);
    }

    /// <summary>
    /// Reads the newest crash status stored for this session by Id, then pages its crash metrics
    /// eight at a time, ordered by count. The status row and the metric page are read separately
    /// and joined only in the result.
    /// </summary>
    public async Task<ApplicationsCrashes> SessionCrashes(AppStreamSession session,
        int page = 1, CancellationToken ct = default)
    {
        var pageSize = 8;
        using var db = await _factory.CreateDbContextAsync(ct);
        var latest = await db.ApplicationsCrashStatuses
            .Where(s => s.AppStreamSession.Id == session.Id)
            .OrderByDescending(s => s.ObservedAtUtc)
            .FirstOrDefaultAsync(ct);
        // History rows are matched both by the session's Id and by agents whose SessionId equals
        // the session's SessionId.
        var query = HistoryQuery(session.Id, s => s.Agent.SessionId == session.SessionId);
        // A key such as "ApplicationCrash.Word.AccessViolation" splits into three parts: the first
        // selector takes part 2 ("AccessViolation") and the second takes part 1 ("Word"). A key
        // with too few parts falls back to the whole key for the missing part.
        var result = await PageMetrics(query
                .Where(s => s.Easygid.Name == "Application" && s.Key.StartsWith("ApplicationCrash."))
                .Select(s => new { s.Key, s.Value, s.Unit, s.SeriesName, s.RecordedAt }),
            s => s.Key.Split('.').ElementAtOrDefault(2) ?? s.Key,
            s => s.Key.Split('.').ElementAtOrDefault(1) ?? s.Key,
            s => (long)Math.Round(s.Value, MidpointRounding.AwayFromZero),
            s => s.Unit, s => s.SeriesName, s => s.RecordedAt,
            null, page, pageSize,
            orderByCount: true, ct);
        // With no status row, Status falls back to
        // AppStreamSessionAnalyticsService.CrashCountCheckStatus, while Error and CheckedUtc stay
        // null.
        return new ApplicationsCrashes
        {
            Status = latest?.Status ?? AppStreamSessionAnalyticsService.CrashCountCheckStatus,
            Error = latest?.ErrorMessage,
            CheckedUtc = latest?.ObservedAtUtc,
            Total = result.Total,
            Page = result.Page,
            Items = result.Items
        };
    }

    public async Task<ApplicationsHistory> History(int days, int page, string? search,
        string? account, string? region, string? fleet, string? userId, CancellationToken ct)
    {
        // Clamping means 0 days reads one day and 90 reads 31; the window runs back from the
        // current UTC time.
        days = Math.Clamp(days, 1, 31);
        const int pageSize = 25;
        var until = DateTime.UtcNow;
        var from = until.AddDays(-days);
        using var db = await _factory.CreateDbContextAsync(ct);
        var query = HistoryQuery(db, from, until, search, account, region, fleet, userId);
        // Taking one row more than FleetSessionLimit shows whether the limit was exceeded without
        // counting every session; the extra row is dropped before paging.
        var bounded = await query.OrderByDescending(s => s.StartTime)
            .Take(FleetSessionLimit + 1).ToListAsync(ct);
        var clipped = bounded.Count > FleetSessionLimit;
        IEnumerable<AppStreamSession> sessions = bounded.Take(FleetSessionLimit);
        var list = sessions.ToList();
        // Total is the number of sessions kept, not the number that matched. For example, 60
        // sessions make ceil(60/25) = 3 pages, so a requested page 5 becomes 3 and shows rows 51
        // to 60. With no sessions, the page becomes 1 and the list is empty.
        return new ApplicationsHistory
        {
            Total = list.Count,
            Page = Math.Clamp(page, 1, Math.Max(1, (int)Math.Ceiling(list.Count / (double)pageSize))),
            WindowStart = from,
            WindowEnd = until,
            Truncated = clipped,
            Sessions = list
                .Skip((Math.Clamp(page, 1, Math.Max(1,
                    (int)Math.Ceiling(list.Count / (double)pageSize))) - 1) * pageSize)
                .Take(pageSize).ToList()
        };
    }

    public async Task<ApplicationsCosts> Costs(CancellationToken ct)
    {
        const string cacheKey = "WorkSpacesApplications.Costs";
        // A cached result is returned whole, so its warnings and totals repeat until the entry
        // expires.
        if (_cache.TryGetValue(cacheKey, out ApplicationsCosts? cached)) return cached!;

        var result = new ApplicationsCosts();
        try
        {
            using var db = await _factory.CreateDbContextAsync(ct);
            var (_, accounts) = await KnownAccounts(db, ct);
            // Only the second value of Period is used: the request covers the single day from
            // today to tomorrow, grouped by service and filtered by AppStreamRelevantServices.
            var (_, today) = Period(DateTime.UtcNow);

            bool anyData = false;
            foreach (var accountId in accounts)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var client = await _clients.CreateCostClient(accountId);
                    decimal total = 0;
                    string? nextToken = null;
                    // Cost Explorer pages with NextPageToken, so the loop asks again until no
                    // token comes back, adding every page into the same account total.
                    do
                    {
                        var response = await client.GetCostAndUsageAsync(new Amazon.CostExplorer.Model.GetCostAndUsageRequest
                        {
                            TimePeriod = new Amazon.CostExplorer.Model.DateInterval
                            {
                                Start = today.ToString("yyyy-MM-dd"),
                                End = today.AddDays(1).ToString("yyyy-MM-dd")
                            },
                            Granularity = Amazon.CostExplorer.Granularity.MONTHLY,
                            Metrics = new List<string> { "UnblendedCost" },
                            GroupBy = new List<Amazon.CostExplorer.Model.GroupDefinition>
                            {
                                new() { Type = Amazon.CostExplorer.GroupDefinitionType.DIMENSION, Key = "SERVICE" }
                            },
                            Filter = AppStreamRelevantServices,
                            NextPageToken = nextToken
                        }, ct);

                        foreach (var item in response.ResultsByTime.SelectMany(r => r.Groups ?? []))
                        {
                            var service = item.Keys is { Count: > 0 } keys ? keys[0] : "Unknown";
                            // An amount is parsed in the invariant culture, so "12.34" reads the
                            // same under any server locale. A missing or unparseable amount counts
                            // as 0 and is skipped.
                            var amount = decimal.TryParse(
                                item.Metrics?.GetValueOrDefault("UnblendedCost")?.Amount,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
                            if (amount == 0) continue;
                            total += amount;
                        }
                        nextToken = response.NextPageToken;
                    } while (nextToken is not null);

                    // An account whose total is zero is neither listed nor counted as data, so it
                    // cannot make the result cacheable.
                    if (total == 0) continue;
                    anyData = true;

                    // Only the account id goes into the list entry; the account's amount goes into
                    // TotalSpend.
                    result.Accounts.Add(new ApplicationsCosts.AccountCost(accountId));
                    result.TotalSpend += total;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // An account that is not a linked account is logged at debug level and adds no
                    // warning. Any other failure adds a warning, and the loop goes on with the
                    // next account.
                    if (AwsClientErrors.IsLinkedAccountMissing(ex))
                        _logger.LogDebug("Actual cost: account {Account} is not a linked account", accountId);
                    else
                    {
                        _logger.LogWarning(ex, "Actual cost unavailable for account {Account}", accountId);
                        result.Warnings.Add($"Actual cost unavailable for account {accountId}.");
                    }
                }
            }
            // Only a run that found spend in at least one account is cached, so a run that found
            // nothing, or only warnings, is tried again on the next call.
            if (anyData) _cache.Set(cacheKey, result, TimeSpan.FromSeconds(CostCacheSeconds));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failure outside the account loop keeps whatever totals were already added and adds
            // one general warning; cancellation is always rethrown instead.
            _logger.LogWarning(ex, "Actual cost calculation failed");
            result.Warnings.Add("Actual cost calculation is temporarily unavailable.");
        }
        return result;
    }

    public async Task<ApplicationsUserCost> UserCost(Models.AppStreamSession? session,
        int days, CancellationToken ct)
    {
        // The checks run in order and the first one that fails gives the reason. A session that is
        // not on the fleet named by ApplicationsCostCaptureService, or that has not ended (end at
        // or before start), gets no forecast.
        days = Math.Clamp(days, 1, 30);
        string? reason;
        if (session is null)
            reason = "The session is no longer available.";
        else if (string.IsNullOrWhiteSpace(session.InstanceId))
            reason = "The session does not have an EC2 instance ID.";
        else if (string.IsNullOrWhiteSpace(session.UserId))
            reason = "The session does not have a user ID.";
        else if (session.Account != ApplicationsCostCaptureService.AccountId ||
            session.Region != ApplicationsCostCaptureService.Region || session.FleetName !=
            ApplicationsCostCaptureService.FleetName)
            reason = "The automatic forecast is configured only for the managed fleet.";
        else if (session.EndTime <= session.StartTime)
            reason = "The session has not ended.";
        else if (Regex.IsMatch(session.UserId, "^cs4res\\d{7}(?:-\\d+)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            reason = "Provisional or ambiguous CS4Res identity is not used for costing.";
        else
            reason = null;
        if (reason is not null)
        {
            return new ApplicationsUserCost
            {
                Reason = $"{reason} This forecast uses this session, its product usage and settings — not an actual bill."
            };
        }
        // The centre mapping is looked up for the user at the current UTC time; only a Resolved
        // mapping tries the accounting projection.
        var mapping = await _accounting.MappingForAsync(session!.UserId!, DateTime.UtcNow, ct);
        if (mapping.Status == CenterMappingStatus.Resolved)
        {
            try
            {
                var selected = await _accounting.ProjectAsync(session!.FleetName, session.UserId!,
                    session!.StartTime, session.EndTime, days, ct);
                var actual = await _billing.ActualAsync(session!.StartTime, session.EndTime,
                    $"SelectedBillingScenario-{AppStreamAccountingService.MethodologyVersion}",
                    $"SelectedPricingScenario-{AppStreamAccountingService.MethodologyVersion}",
                    $"BusinessUnitActualBillingTotals-{BillingAllocationService.MethodologyVersion}",
                    ct);
                // The actual bill replaces the projection only when it comes from a ready or
                // actual source, both of its scenario keys equal the projection's, and the row for
                // the mapped centre has positive cost and units. In that case 360 over 7200 units
                // gives a PerSecond of 0.05, and a Source of "Console.final" becomes "Final ·
                // Console".
                var effective = actual is { ReadyOrActualSource: true } &&
                    string.Equals(actual.BillingScenarioKey, selected.BillingScenarioKey, StringComparison.Ordinal) &&
                    string.Equals(actual.PricingScenarioKey, selected.PricingScenarioKey, StringComparison.Ordinal) &&
                    actual.Centers.FirstOrDefault(x => x.CenterNumber == mapping.CenterNumber) is { ActualCost: > 0 and var actualTotal, BillableUnits: > 0 and var units } row
                        ? selected with { Source = "Final" + (string.IsNullOrWhiteSpace(selected.Source) ? "" : " · " +
                            selected.Source!.Replace(".final", "", StringComparison.OrdinalIgnoreCase)),
                            PerSecond = actualTotal / units }
                        : selected;
                return new ApplicationsUserCost
                {
                    PerSecond = effective.PerSecond,
                    DailyProjection = effective.DailyProjection,
                    DailyActiveUsers = effective.DailyActiveUsers,
                    AllRunningSelectedSize = effective.AllRunningSelectedSize,
                    AllRunningStandardSize = effective.AllRunningStandardSize,
                    AverageRunningSelectedSize = effective.AverageRunningSelectedSize,
                    AverageRunningStandardSize = effective.AverageRunningStandardSize,
                    Source = effective.Source
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _logger.LogWarning(ex, "Console-equivalent AppStream forecast failed for {Session}", session.Id); }
        }
        var capture = await _costCapture.CaptureAsync(session.FleetName, session.UserId!,
            session.StartTime, session.EndTime, days, ct);
        // Reason is null only when the capture's Source is the current published price text.
        // Otherwise, a capture that passed names its month, and one that failed gives its Failure
        // or the tolerance note.
        return new ApplicationsUserCost
        {
            PerSecond = capture.PerSecond,
            DailyProjection = capture.DailyProjection,
            DailyActiveUsers = capture.DailyActiveUsers,
            AllRunningSelectedSize = capture.AllRunningSelectedSize,
            AllRunningStandardSize = capture.AllRunningStandardSize,
            AverageRunningSelectedSize = capture.AverageRunningSelectedSize,
            AverageRunningStandardSize = capture.AverageRunningStandardSize,
            Source = capture.Source == "Automatic selected/published original AppStream prices" &&
                     string.Equals(mapping.Status, CenterMappingStatus.Ambiguous, StringComparison.Ordinal)
                ? "Ambiguous identity · automatic raw forecast (not actual bill)"
                : "Not certified actual · configured selected rates on raw product usage",
            Reason = capture.Source == "Current published original AppStream prices"
                ? null : (capture.Passed ? $"No ready/actual billing scenario for {capture.Month}; estimated from product usage and settings, not actual bill."
                    : capture.Failure ?? "Available outside AWS reconciliation tolerance.")
        };
    }
}
