/*
 * Tests for service helpers: billing-code resolution, price-line lookup with fallbacks, a compute
 * resize policy, capacity-weighted provisioning, robust statistics, metric aggregators, session
 * counting from connection datapoints and a keyword parser that turns a question into a query
 * intent. Tests that touch storage share one test database. A lazy flag drops and recreates it
 * once per run. Each write and each read then opens its own context, so results come from the
 * database and not from tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.IntentEngine;
using Services.AmazonWsm.Facades;
using Services.AnomalyDetection.Aggregators;
using Services.Helpers;
using Services.IntentEngine;
using Utilities;
using WSM.Tests.Database;
using Wsm.ComputeRecommendations;

namespace WSM.Tests.Services;

public class ServiceHelperRulesTests
{
    /// <summary>
    /// Lazy runs the drop-and-create only on the first Db() call. Later tests therefore see rows
    /// left by earlier ones, so each assertion targets only rows its own test seeds.
    /// </summary>
    private static readonly Lazy<bool> Created = new(() =>
    {
        using var db = WsmContextPostgresTests.CreateContext("wsm_test_helpers");
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
        return true;
    });

    /// <summary>
    /// Reading Created.Value forces the schema reset before the first context is handed out. The
    /// value is always true, so a context is always returned.
    /// </summary>
    private static WsmContext Db() => Created.Value ? WsmContextPostgresTests.CreateContext("wsm_test_helpers") : null;

    /// <summary>
    /// Flattens the mapping to its three codes. A null mapping becomes the default tuple of nulls,
    /// so a mismatch fails as a tuple comparison.
    /// </summary>
    private static (string Monthly, string Initial, string Hourly) Codes(string region, string os, string bundle, int root, int user, bool byol)
    {
        var m = AmazonPricingResolver.ResolveUsageTypeMapping(region, os, bundle, root, user, byol);
        return m == null ? default : (m.AlwaysOnMonthlyCode, m.AutoStopInitialCode, m.AutoStopHourlyCode);
    }

    [Fact]
    public void PricingResolver_BuildsBillingCodesFromRegionOsBundleAndStorage()
    {
        // The region input is trimmed and matched regardless of case, and a null OS is accepted.
        // In each expected triple, the initial code is the monthly code plus -AutoStop-User. The
        // hourly code drops the monthly code's trailing second number where there is one (…-1-1
        // becomes …-1) and adds -AutoStop-Usage.
        Assert.Equal(("USE1-AW-HW-1-1", "USE1-AW-HW-1-1-AutoStop-User", "USE1-AW-HW-1-AutoStop-Usage"), Codes(" US-EAST-1", "Windows 10", "Standard", 80, 50, false));
        Assert.Equal(("EU-AW-HW-5", "EU-AW-HW-5-AutoStop-User", "EU-AW-HW-5-AutoStop-Usage"), Codes("eu-west-1", null, "VALUE", 80, 10, false));
        // BYOL and the Ubuntu OS each change the family segment of the code (HWB3, HWB, HWU).
        Assert.Equal(("USE1-AW-HWB3-1", "USE1-AW-HWB3-1-AutoStop-User", "USE1-AW-HWB3-AutoStop-Usage"), Codes("us-east-1", "Windows 11", "PERFORMANCE", 80, 50, true));
        Assert.Equal(("APS3INDIA-AW-HWB-8-2", "APS3INDIA-AW-HWB-8-2-AutoStop-User", "APS3INDIA-AW-HWB-8-AutoStop-Usage"), Codes("ap-south-1", "Windows 10", "POWER", 80, 100, true));
        Assert.Equal(("USE1-AW-HWU-10", "USE1-AW-HWU-10-AutoStop-User", "USE1-AW-HWU-10-AutoStop-Usage"), Codes("us-east-1", "Ubuntu 22.04", "Power Pro", 175, 100, true));
        // For the general-purpose bundle, only the monthly code is checked; it spells out the
        // instance size.
        Assert.Equal("USE2-AW-HW-GP-4xlarge-2", Codes("us-east-2", "Windows 10", "GENERALPURPOSE_4XLARGE", 80, 100, false).Monthly);

        // An unknown region, a user volume of 60 and a graphics bundle have no mapping, and each
        // returns null instead of throwing.
        Assert.Null(AmazonPricingResolver.ResolveUsageTypeMapping("mars-north-1", "Windows 10", "STANDARD", 80, 50, false));
        Assert.Null(AmazonPricingResolver.ResolveUsageTypeMapping("us-east-1", "Windows 10", "STANDARD", 80, 60, false));
        Assert.Null(AmazonPricingResolver.ResolveUsageTypeMapping("us-east-1", "Windows 10", "GRAPHICS.G4DN", 80, 50, false));
    }

    [Fact]
    public void PricingHelperTable_MatchesRegionBundleAndExactVolumes()
    {
        // The helper table matches region, bundle and both volumes exactly. The same lookup with a
        // user volume of 60 returns null.
        var hit = AmazonPricingHelper.UsageTypeLookup("eu-west-2", "PERFORMANCE", 80, 50);
        Assert.Equal(("EUW2-AW-HW-3-1", "EUW2-AW-HW-3-1-AutoStop-User", "EUW2-AW-HW-3-AutoStop-Usage"), (hit.AlwaysOnMonthlyCode, hit.AutoStopInitialCode, hit.AutoStopHourlyCode));
        Assert.Null(AmazonPricingHelper.UsageTypeLookup("eu-west-2", "PERFORMANCE", 80, 60));
        Assert.Equal("USE2-AW-HW-5", AmazonPricingHelper.UsageTypeLookup("us-east-2", "VALUE", 80, 10).AlwaysOnMonthlyCode);
        Assert.Equal("EUW2-AW-HW-10", AmazonPricingHelper.UsageTypeLookup("eu-west-2", "POWERPRO", 175, 100).AlwaysOnMonthlyCode);
        // Each row's auto-stop codes belong to its own bundle family.
        Assert.Equal("EU-AW-HW-5-AutoStop-User", AmazonPricingHelper.UsageTypeLookup("eu-west-1", "VALUE", 80, 10).AutoStopInitialCode);
        // Within eu-west-1, each bundle's auto-stop codes derive from that bundle's own monthly
        // code, so VALUE and STANDARD rows never share codes.
        Assert.Equal("EU-AW-HW-1-AutoStop-Usage", AmazonPricingHelper.UsageTypeLookup("eu-west-1", "STANDARD", 80, 10).AutoStopHourlyCode);
    }

    [Fact]
    public void PricingLineResolver_PrefersExactCodeThenVariantlessThenAnyByol_LatestEffectiveRow()
    {
        WorkSpacePrice Price(string usage, bool byol, string effective, decimal price) =>
            new() { UsageType = usage, Byol = byol, EffectiveDate = DateTime.Parse(effective), PricePerUnit = price, Region = "us-east-1", Unit = "Month" };
        using (var db = Db())
        {
            // Seeds three dated rows for one variantless auto-stop code (7, 8, 9), one exact
            // variant row at 11 and one BYOL row at 21. The write context is disposed before any
            // read.
            db.WorkSpacePricing.AddRange(
                Price("USE1-AW-HW-1-AutoStop-User", false, "2025-01-01", 7), Price("USE1-AW-HW-1-AutoStop-User", false, "2025-06-01", 8),
                Price("USE1-AW-HW-1-AutoStop-User", false, "2026-01-01", 9), Price("USE1-AW-HW-1-2-AutoStop-User", false, "2025-01-01", 11),
                Price("USE1-AW-HWB5", true, "2025-01-01", 21));
            db.SaveChanges();
        }

        using var read = Db();
        // Every lookup uses the same query date, which falls between the effective dates of the 8
        // row and the 9 row.
        decimal? Resolve(string code, bool? byol) =>
            AmazonWorkSpacePricingLineResolver.Resolve(read, code, byol, new DateTime(2025, 7, 1)).PricingLine?.PricePerUnit;
        // An exact code match wins, giving 11. A code with no rows falls back to the code without
        // its trailing variant number; among those rows, the latest one effective on or before the
        // query date wins, so 8 and not 9. Asking for BYOL on that code still gives 8.
        Assert.Equal(11m, Resolve("USE1-AW-HW-1-2-AutoStop-User", false));
        Assert.Equal(8m, Resolve("USE1-AW-HW-1-1-AutoStop-User", false));
        Assert.Equal(8m, Resolve("USE1-AW-HW-1-1-AutoStop-User", true));
        // A BYOL request whose exact and variantless codes have no rows falls back to any BYOL
        // row, here the one priced 21.
        Assert.Equal(21m, Resolve("USE1-AW-HWB-8-2", true));
        // A code with no exact, variantless or BYOL-fallback row resolves to no line. So does a
        // query date earlier than every effective date.
        Assert.Null(Resolve("USE1-AW-HW-3-1-AutoStop-User", false));
        Assert.Null(AmazonWorkSpacePricingLineResolver.Resolve(read, "USE1-AW-HW-1-AutoStop-User", false, new DateTime(2024, 1, 1)).PricingLine);
    }

    [Fact]
    public void ComputePolicy_RecommendsAfter25HotInARowOnceCooldownHasPassed()
    {
        var policy = new ComputeRecommendationPolicy();
        // In the hot sample, 85 lies above the processor threshold of 80 and below the memory
        // threshold of 90.
        var thresholds = new UtilisationThresholds(HighMemory: 90, HighProcessor: 80, LowMemory: 20, LowProcessor: 10);
        var now = new DateTime(2026, 3, 2, 12, 0, 0);
        var hot = new UsageAverage(50, 85);

        // The count passed in is the running tally: 23 plus this hot reading gives 24, which is
        // still not enough to recommend.
        var first = policy.Evaluate(hot, thresholds, 23, null, now);
        Assert.Equal((UtilisationState.Hot, 24, false), (first.State, first.UpdatedAlertCount, first.ShouldRecommend));
        // At 24, this reading is the 25th hot one in a row, so the threshold is reached and the
        // tally resets to 0. A recommendation made eight days ago lets a new one through. One made
        // six days ago still blocks it, though the tally resets all the same.
        var breach = policy.Evaluate(hot, thresholds, 24, now.AddDays(-8), now);
        Assert.Equal((true, 0, true), (breach.ThresholdReached, breach.UpdatedAlertCount, breach.ShouldRecommend));
        var cooling = policy.Evaluate(hot, thresholds, 24, now.AddDays(-6), now);
        Assert.Equal((true, 0, false), (cooling.ThresholdReached, cooling.UpdatedAlertCount, cooling.ShouldRecommend));
        // A cold reading after 24 hot ones sets the tally to -1 instead of continuing from 24. A
        // reading between the thresholds brings a negative tally back to 0.
        Assert.Equal(-1, policy.Evaluate(new UsageAverage(10, 5), thresholds, 24, null, now).UpdatedAlertCount);
        Assert.Equal(0, policy.Evaluate(new UsageAverage(50, 50), thresholds, -24, null, now).UpdatedAlertCount);

        // Only the two samples from the recent past count. The one three hours old and the one
        // five minutes ahead are excluded, giving (40+60)/2 = 50 and (60+80)/2 = 70 over 2
        // samples.
        var samples = new[] { new UsageSample(now.AddMinutes(-10), 40, 60), new UsageSample(now.AddMinutes(-20), 60, 80),
                              new UsageSample(now.AddHours(-3), 99, 99), new UsageSample(now.AddMinutes(5), 99, 99) };
        Assert.Equal(new UsageAverage(50, 70, 2), policy.CalculateRecentAverage(samples, now));
        // Bundle names match regardless of case. A hot PERFORMANCE moves to POWER without
        // approval, while a hot POWERPRO moves to GENERALPURPOSE_4XLARGE and needs manual
        // approval.
        var up = policy.GetComputeTypeRecommendation("performance", UtilisationState.Hot);
        var manual = policy.GetComputeTypeRecommendation("POWERPRO", UtilisationState.Hot);
        Assert.Equal(("POWER", false, "GENERALPURPOSE_4XLARGE", true), (up.TargetType, up.ManualApprovalRequired, manual.TargetType, manual.ManualApprovalRequired));
    }

    [Fact]
    public void ProvisioningBalancer_SplitsByCapacityThenCapsAnyDirectoryShare()
    {
        // Each directory's weight in the split is its ips value.
        WorkspaceProvisioningBalancer.DirectoryCapacity Dir(string id, int ips) => new(id, ips);

        // With weights 5, 3 and 2, seven workspaces split into 4, 2 and 1; a maxShare of 1 leaves
        // the proportions uncapped.
        Assert.Equal(new Dictionary<string, int> { ["a"] = 4, ["b"] = 2, ["c"] = 1 },
            WorkspaceProvisioningBalancer.Balance(new[] { Dir("a", 5), Dir("b", 3), Dir("c", 2) }, 7, maxShare: 1));
        // Ids are trimmed, and a directory with a blank id or zero capacity is left out. By weight
        // alone, big would get about 9 of the 10; under the default share it gets 8, and small
        // takes the rest.
        Assert.Equal(new Dictionary<string, int> { ["big"] = 8, ["small"] = 2 },
            WorkspaceProvisioningBalancer.Balance(new[] { Dir("big", 100), Dir(" small ", 10), Dir("", 50), Dir("full", 0) }, 10));
        // In the same way, weights 9 and 1 over eight workspaces give 7 and 1.
        Assert.Equal(new Dictionary<string, int> { ["a"] = 7, ["b"] = 1 },
            WorkspaceProvisioningBalancer.Balance(new[] { Dir("a", 9), Dir("b", 1) }, 8));
        // Asking for 4 workspaces against a total capacity of 3 throws.
        Assert.Throws<InvalidOperationException>(() => WorkspaceProvisioningBalancer.Balance(new[] { Dir("a", 2), Dir("b", 1) }, 4));
    }

    [Fact]
    public void StatsHelpers_RobustSigmaIgnoresOutliersAndQuantileInterpolates()
    {
        // The median is 12. The absolute deviations 1, 2, 88, 0, 1 have a median of 1, scaled by
        // the normal-consistency factor 1.4826, so the outlier 100 has no effect. The second
        // argument is a floor: 0.5 is below 1.4826, while 5 replaces it. An empty list yields a
        // centre of 0 and the floor.
        Assert.Equal((12d, 1.4826), StatsHelpers.RobustCenterAndSigma(new double[] { 13, 10, 100, 12, 11 }, 0.5));
        Assert.Equal((12d, 5d), StatsHelpers.RobustCenterAndSigma(new double[] { 13, 10, 100, 12, 11 }, 5));
        Assert.Equal((0d, 2d), StatsHelpers.RobustCenterAndSigma(new List<double>(), 2));
        // Quantiles interpolate over the sorted values 10, 20, 30, 40 at position p × (n − 1). For
        // 0.5 the position is 1.5, giving 25. For 0.9 it is 2.7, giving 30 + 0.7 × 10 = 37,
        // compared to nine decimal places.
        Assert.Equal(25d, StatsHelpers.Quantile(new double[] { 40, 10, 30, 20 }, 0.5));
        Assert.Equal(37d, StatsHelpers.Quantile(new double[] { 40, 10, 30, 20 }, 0.9), 9);
    }

    [Fact]
    public async Task MetricAggregators_WritePercentilesAndDeltasPerInstanceAndRewriteTheWindow()
    {
        var window = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
        // The stats sample with a blank id and the startup metric with a blank bundle must be
        // ignored. The previous snapshots are the baselines that deltas are taken against.
        var ctx = new MetricAggregationContext
        {
            WindowStartUtc = window,
            Stats = new()
            {
                new RawStatsSample { InstanceId = "ws-agg1", RamPct = 40, RootFreeGb = 40 },
                new RawStatsSample { InstanceId = "ws-agg1", RamPct = 60, RootFreeGb = 38 },
                new RawStatsSample { InstanceId = "ws-agg1", RamPct = 80, RootFreeGb = 39 },
                new RawStatsSample { InstanceId = " ", RamPct = 99, RootFreeGb = 1 },
            },
            StartupMetrics = new() { ("STANDARD", 1000), ("STANDARD", 1400), ("", 5000) },
            PreviousAggregates = new()
            {
                [("ws-agg1", "ram")] = new PreviousAggregateSnapshot { P50 = 50 },
                [("ws-agg1", "root_free_gb")] = new PreviousAggregateSnapshot { Min = 40 },
            }
        };
        IMetricAggregator[] aggregators = { new RamMetricAggregator(), new RootDiskFreeMetricAggregator(), new StartupTimeMetricAggregator() };
        // The aggregators run twice over the same window, each time with a new context. Three rows
        // afterwards shows that a rerun replaces the window's rows instead of adding to them.
        for (var run = 0; run < 2; run++)
        {
            await using var db = Db();
            foreach (var aggregator in aggregators) await aggregator.AggregateAsync(db, ctx);
            await db.SaveChangesAsync();
        }

        await using var read = Db();
        var rows = await read.AnomalyMetricAggregates.Where(x => x.WindowStartUtc == window).ToDictionaryAsync(x => (x.InstanceId, x.MetricName));
        Assert.Equal(3, rows.Count);
        var ram = rows[("ws-agg1", "ram")];
        // RAM samples 40, 60 and 80 give a P50 of 60 and a P90 at position 1.8, that is 60 + 0.8 ×
        // 20 = 76. The delta is 60 − 50 = 10 against the previous P50.
        Assert.Equal((60m, 40m, 80m, 76m, 3, 10m, "%"), (ram.P50, ram.Min, ram.Max, ram.P90, ram.SampleCount, ram.Delta, ram.Unit));
        var root = rows[("ws-agg1", "root_free_gb")];
        // The root disk delta compares minimums: 38 − 40 = −2. The drive label is carried in
        // ExtraJson.
        Assert.Equal((38m, -2m, "{\"Drive\":\"RootDisk\"}"), (root.Min, root.Delta, root.ExtraJson));
        var startup = rows[("STANDARD", "startuptime")];
        // Startup times are keyed by bundle instead of instance: 1000 and 1400 give a P50 of 1200
        // over 2 samples. With no previous snapshot, the delta stays null.
        Assert.Equal((1200m, 2, (decimal?)null), (startup.P50, startup.SampleCount, startup.Delta));
    }

    [Fact]
    public async Task CostOptimizer_CountsASecondSessionAfterTheAutoStopGap()
    {
        // Five-minute points: three connected, twenty idle (past a 60-minute auto stop), three connected, one idle.
        var points = new[] { 1, 1, 1 }.Concat(Enumerable.Repeat(0, 20)).Concat(new[] { 1, 1, 1, 0 })
            .Select((x, i) => new Amazon.CloudWatch.Model.Datapoint { Maximum = x, Timestamp = DateTime.Today.AddMinutes(5 * i) }).ToList();

        // The 20 idle points span 100 minutes, longer than the 60-minute auto stop, so the second
        // connected run is expected to be counted separately: two entries of 2. The service has
        // null dependencies and gets a null first argument, so the result comes from the points
        // alone.
        Assert.Equal(new List<int> { 2, 2 }, await new global::Services.AmazonWsm.AmazonCostOptimizerService(null, null).GetUserSessions(null, points, "ws", "AUTO_STOP", 60));
    }

    [Fact]
    public void KeywordIntentEngine_ReadsScopeFocusTimeAndFiltersFromTheQuestion()
    {
        // Keywords match as parts of words: "anomal" catches "anomalies" and "process" catches
        // "processes".
        var engine = new KeywordIntentEngine(new IntentKeywordConfig
        {
            AnomalyWords = { "anomal" }, ProcessWords = { "process" }, Last24HoursWords = { "today", "24 hours" }, Last30DaysWords = { "month" },
            CpuWords = { "cpu" }, MemoryWords = { "memory" }, HighSeverityWords = { "high", "critical" }, OpenStatusWords = { "open" },
            CpuHeavyWords = { "cpu heavy" }
        });

        // Both workspace ids are picked up despite their differently cased prefixes. "today"
        // selects the last 24 hours, "critical" maps to a minimum severity of High, "Top 5" caps
        // results per workspace and "above 0.8" sets the minimum score.
        var byId = engine.BuildIntent("Top 5 anomalies with CPU score above 0.8 for WS-abc123 and ws-def456 today, critical and open");
        Assert.Equal((TargetScopeType.ById, 2, "last_24_hours"), (byId.ScopeType, byId.WorkspaceIds.Count, byId.TimeRange.Relative));
        Assert.Equal(("CPU", "High", "Open", 5, 0.8), (byId.AnomalyFilter.MetricContains, byId.AnomalyFilter.MinSeverity, byId.AnomalyFilter.StatusIn,
            byId.AnomalyFilter.MaxResultsPerWorkspace, byId.AnomalyFilter.MinScore));

        // A backslashed account name gives a username scope, and "cpu heavy" sets a minimum CPU of
        // 50. The named .exe becomes the process filter, and "top 75" is held to 10 results per
        // workspace.
        var byUser = engine.BuildIntent("top 75 cpu heavy processes like chrome.exe for corp\\jsmith this month");
        Assert.Equal((TargetScopeType.ByUsernames, "corp\\jsmith", DataFocus.ProcessesOnly, "last_30_days"),
            (byUser.ScopeType, byUser.Usernames.Single(), byUser.Focus, byUser.TimeRange.Relative));
        Assert.Equal(("chrome.exe", 50.0, 10), (byUser.ProcessFilter.ProcessNameContains, byUser.ProcessFilter.MinCpuPercent, byUser.ProcessFilter.MaxResultsPerWorkspace));

        // Plain words after "for" are not read as names, so the scope stays all accessible.
        Assert.Equal(TargetScopeType.AllAccessible, engine.BuildIntent("anomalies for workspaces").ScopeType);
        Assert.Equal(DataFocus.AnomaliesOnly, engine.BuildIntent("open anomalies this month").Focus);
        Assert.Equal(TargetScopeType.AllAccessible, engine.BuildIntent("anomalies for the last week").ScopeType);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE the comma is the decimal separator, so the score still reads as 0.8 only if
        // parsing ignores the current culture. The finally block restores the culture for the
        // tests that follow.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(0.8, engine.BuildIntent("anomalies with score above 0.8").AnomalyFilter.MinScore); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        // A question with no keywords gets the defaults: both data kinds, the last 7 days and 10
        // results per workspace.
        var plain = engine.BuildIntent("What happened?");
        Assert.Equal((TargetScopeType.AllAccessible, DataFocus.Both, "last_7_days", 10), (plain.ScopeType, plain.Focus, plain.TimeRange.Relative, plain.AnomalyFilter.MaxResultsPerWorkspace));
    }
}
