/*
 * Checks anomaly detection both against a real Postgres database and with single detectors on
 * hand-built contexts. The job test runs aggregation, baseline update and detection in that order,
 * because detection reads the latest aggregates and baselines the earlier steps write. It then
 * checks that an existing alert or a suppressor rule holds back repeats. Other tests drive the
 * bulk actions and cleanup on stored alerts, score disk and CPU detections against a baseline and
 * a cohort band, and check how the suppressor matcher applies scope, expiry and schedule text.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AnomalyDetection;
using Models.AnomalyDetection.Context;
using Models.AnomalyDetection.Detector;
using Models.Context;
using Models.Dto;
using Services;
using Services.AnomalyDetection;
using Services.AnomalyDetection.Aggregators;
using Services.AnomalyDetection.Detectors;
using WSM.Tests.Database;

namespace WSM.Tests.Services;

public class AnomalyDetectionTests
{
    /// <summary>
    /// Used as InstanceId in aggregates, baselines and alerts, as the workspace ComputerName and as
    /// ComputeTypeName on the raw stat rows.
    /// </summary>
    private const string Pc = "WSAMZN-ANOM1";
    /// <summary>
    /// Bytes per GiB. Stat totals are stored in bytes, so 50 * Gb of root space available comes
    /// back as RootFreeGbMin 50.
    /// </summary>
    private const double Gb = 1024d * 1024d * 1024d;

    /// <summary>
    /// Each test passes its own database name, which is dropped and recreated, so tests never share
    /// rows.
    /// </summary>
    private static async Task<(PostgresFactory, AnomalyDetectionService)> CreateServiceAsync(string database)
    {
        var factory = new PostgresFactory(database);
        await using (var db = factory.CreateDbContext())
        {
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
        }

        // The service gets all four aggregators and all four detectors, plus a logging service on
        // the same factory.
        var service = new AnomalyDetectionService(factory, new LoggingService(factory),
            new IMetricAggregator[] { new CpuMetricAggregator(), new RamMetricAggregator(), new RootDiskFreeMetricAggregator(), new UserDiskFreeMetricAggregator() },
            new IAnomalyMetricDetector[] { new CpuAnomalyDetector(), new RamAnomalyDetector(), new RootDiskFreeAnomalyDetector(), new UserDiskFreeAnomalyDetector() });
        return (factory, service);
    }

    [Fact]
    public async Task CpuSpikePastBaselineIsDetectedThenSuppressed()
    {
        var (factory, service) = await CreateServiceAsync("wsm_test_anomaly_job");
        // WindowStart(now) is the start of the window in progress. Subtracting one WindowLength
        // gives the last complete window, where the spike readings are placed.
        var lastWindow = AnomalyMetricProfile.WindowStart(DateTime.UtcNow) - AnomalyMetricProfile.WindowLength;

        await using (var db = factory.CreateDbContext())
        {
            // Links ComputerName to WorkSpId ws-anom1, which the alert is expected to carry. The
            // twelve seeded aggregates lie 12 hours apart from two hours before lastWindow
            // backwards, with P50 cycling from 18 to 22.
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace { ComputerName = Pc, WorkSpId = "ws-anom1", Username = "jsmith", DirectoryId = "d-1", TenantId = "t" });
            // A week of quiet CPU around 20%.
            for (var i = 0; i < 12; i++)
                db.AnomalyMetricAggregates.Add(new AnomalyMetricAggregated
                {
                    InstanceId = Pc, MetricName = "cpu", WindowStartUtc = lastWindow.AddHours(-2 - 12 * i),
                    P50 = 18 + i % 5, Min = 10, Max = 30, P90 = 25, P95 = 27, P99 = 29, SampleCount = 3, CreatedUtc = DateTime.UtcNow
                });
            // Then the agent reports 95% three times in the last complete window.
            foreach (var minute in new[] { 2, 6, 10 })
                db.Stats.Add(new Stat
                {
                    ComputeTypeName = Pc, Updatetime = lastWindow.AddMinutes(minute).ToLocalTime(), ProcessorInUse = 95, MemoryInUse = 40,
                    RootTotal = (long)(80 * Gb), RootAvailable = (long)(50 * Gb), UserTotal = (long)(50 * Gb), UserAvailable = (long)(30 * Gb), TenantId = "t"
                });
            // Stat times are stored via ToLocalTime. For the 95% readings to land in lastWindow,
            // aggregation must map them back into the UTC window.
            await db.SaveChangesAsync();
        }

        await service.RunAggregateStatsAsync();
        await service.RunUpdateBaselinesAsync();
        // The first run raises one alert for the spike. The second returns 0 because that window
        // already has an alert.
        Assert.Equal(1, await service.DetectNewAnomaliesAsync());
        Assert.Equal(0, await service.DetectNewAnomaliesAsync());

        await using (var db = factory.CreateDbContext())
        {
            // Three readings of 95 give a P50 of 95 for the window.
            Assert.Equal(95m, (await db.AnomalyMetricAggregates.SingleAsync(a => a.MetricName == "cpu" && a.WindowStartUtc == lastWindow)).P50);
            // RootAvailable of 50 GiB in bytes becomes a 15-minute minimum of 50 free GB.
            Assert.Equal(50m, (await db.WorkspaceStatsAgg15.SingleAsync()).RootFreeGbMin);
            var baseline = await db.WorkspaceBaselines.SingleAsync();
            Assert.Equal(("cpu", 20m, 5m), (baseline.Metric, baseline.Center, baseline.Dispersion));
        }

        var alert = (await service.FetchWorkspaceAnomalyStatsAsync(Pc)).Single();
        // Severity 3, status Open, the WorkSpId taken from the directory row, and the observed
        // value 95.
        Assert.Equal(("cpu", (byte)3, AnomalyAlertStatus.Open, "ws-anom1", 95m), (alert.Metric, alert.Severity, alert.Status, alert.WorkSpId, alert.Observed));

        // Creating a suppressor from an alert also marks that alert Suppressed.
        await service.CreateSuppressor(alert.Id, new AnomalySuppressor { InstanceId = Pc, Metric = "cpu", CreatedBy = "admin" });
        Assert.Equal(AnomalyAlertStatus.Suppressed, (await service.FetchWorkspaceAnomalyStatsAsync(Pc)).Single().Status);
        var rule = (await service.FetchAnomalySuppressorsAsync()).Single();

        // With the alert gone the spike is found again, but the rule keeps it out until deleted.
        await using (var db = factory.CreateDbContext())
            await db.AnomalyAlerts.ExecuteDeleteAsync();
        // Deleting the alert would let the spike be detected again, but the active rule keeps the
        // count at 0.
        Assert.Equal(0, await service.DetectNewAnomaliesAsync());
        await service.DeleteSuppressor(rule.Id);
        // With the rule deleted, the same window gives one new alert.
        Assert.Equal(1, await service.DetectNewAnomaliesAsync());
    }

    [Fact]
    public async Task BulkActionsFollowTheFilterAndCleanupPurgesOldAlerts()
    {
        var (factory, service) = await CreateServiceAsync("wsm_test_anomaly_bulk");
        var now = DateTime.UtcNow;
        await using (var db = factory.CreateDbContext())
        {
            // Ids follow insertion order. The last alert is 90 days old, old enough for cleanup to
            // purge.
            db.AnomalyAlerts.AddRange(
                new AnomalyAlert { InstanceId = Pc, Metric = "cpu", Status = AnomalyAlertStatus.Open, DetectedUtc = now.AddHours(-1) },
                new AnomalyAlert { InstanceId = Pc, Metric = "cpu", Status = AnomalyAlertStatus.Closed, DetectedUtc = now.AddHours(-2) },
                new AnomalyAlert { InstanceId = Pc, Metric = "ram", Status = AnomalyAlertStatus.Open, DetectedUtc = now.AddHours(-1) },
                new AnomalyAlert { InstanceId = Pc, Metric = "ram", Status = AnomalyAlertStatus.Open, DetectedUtc = now.AddDays(-90) });
            // A suppressor that expired an hour ago but still counts as active until cleanup runs.
            db.AnomalySuppressors.Add(new AnomalySuppressor { Metric = "ram", ExpiresUtc = now.AddHours(-1), CreatedUtc = now.AddDays(-1) });
            await db.SaveChangesAsync();
        }

        // Acknowledges cpu alerts with no time bound: the open one becomes Acknowledged, and the
        // closed one is expected to stay Closed.
        await service.BulkAcknowledgeAsync(new BulkAnomalyActionRequest { Metric = "cpu" });
        // FromUtc limits suppression to ram alerts from the last day, so the 90-day-old one is
        // left to cleanup.
        await service.BulkSuppressAsync(new BulkAnomalyActionRequest { Metric = "ram", FromUtc = now.AddDays(-1) });
        // Cleanup is expected to both delete the old alert and deactivate the expired suppressor.
        await service.CleanupAlertsJob();

        await using (var db = factory.CreateDbContext())
        {
            // Ordering by Id lines the statuses up with insertion order. Only three remain because
            // the fourth was purged.
            var statuses = await db.AnomalyAlerts.OrderBy(a => a.Id).Select(a => a.Status).ToListAsync();
            Assert.Equal(new[] { AnomalyAlertStatus.Acknowledged, AnomalyAlertStatus.Closed, AnomalyAlertStatus.Suppressed }, statuses);
            Assert.False((await db.AnomalySuppressors.SingleAsync()).Active);
        }
    }

    /// <summary>
    /// Builds a detection context holding one latest aggregate for the last complete window and a
    /// baseline keyed by (instance, metric). It also holds a workspace whose bundle, compute type
    /// and region make up the cohort key used by the CPU test.
    /// </summary>
    private static AnomalyDetectionContext Context(string metric, decimal p50, decimal min, decimal center, decimal dispersion)
    {
        var window = AnomalyMetricProfile.WindowStart(DateTime.UtcNow) - AnomalyMetricProfile.WindowLength;
        var ctx = new AnomalyDetectionContext { NowUtc = DateTime.UtcNow };
        ctx.LatestAggregates.Add(new AnomalyMetricAggregated { InstanceId = Pc, MetricName = metric, WindowStartUtc = window, P50 = p50, Min = min });
        ctx.Baselines[(Pc, metric)] = new WorkspaceBaseline { InstanceId = Pc, Metric = metric, Center = center, Dispersion = dispersion };
        ctx.Workspaces[Pc] = new DirectoryWorkspace { ComputerName = Pc, BundleId = "wsb-1", ComputeTypeName = "STANDARD", Region = "eu-west-2" };
        return ctx;
    }

    [Fact]
    public async Task DiskDetectorsAlertOnLowFreeSpaceScoredByDispersions()
    {
        // 40 GB normal, 1 GB dispersion: 35 GB free is 5 dispersions below (warn); 44 GB is not bad.
        var low = Context(AnomalyMetrics.RootFreeGb, p50: 36, min: 35, center: 40, dispersion: 1);
        // RootDiskFreeAnomalyDetector adds its finding to low.NewAlerts, which the next lines
        // read.
        await new RootDiskFreeAnomalyDetector().DetectAsync(low);
        Assert.Equal((byte)2, low.NewAlerts.Single().Severity);
        // The score of 5 matches Min rather than P50: (40 − 35) / 1 = 5, whereas P50 would give
        // (40 − 36) / 1 = 4.
        Assert.Equal(5m, low.NewAlerts.Single().Score);

        // More free space than normal is not an anomaly for a free-space metric, so no alert is
        // raised.
        var high = Context(AnomalyMetrics.RootFreeGb, p50: 45, min: 44, center: 40, dispersion: 1);
        await new RootDiskFreeAnomalyDetector().DetectAsync(high);
        Assert.Empty(high.NewAlerts);
    }

    [Fact]
    public async Task CohortBandAndEarlierAlertsHoldBackADetection()
    {
        // A CPU P50 of 60 against a centre of 20 and a dispersion of 5 would alert on its own, so
        // each later step shows one thing that holds it back.
        var ctx = Context(AnomalyMetrics.Cpu, p50: 60, min: 50, center: 20, dispersion: 5);
        var window = ctx.LatestAggregates[0].WindowStartUtc;
        // The cohort key is bundle, compute type, region, hour of week of the window, and metric.
        // A peer P90 of 70 sits above the observed 60.
        ctx.CohortBands[("wsb-1", "STANDARD", "eu-west-2", AnomalyMetricProfile.HourOfWeek(window), AnomalyMetrics.Cpu)] = new CohortBand { P90 = 70 };
        await new CpuAnomalyDetector().DetectAsync(ctx);
        Assert.Empty(ctx.NewAlerts); // its peers reach 70% at this hour

        ctx.CohortBands.Clear();
        // A closed alert detected 20 minutes into the same window still blocks a new one.
        ctx.ExistingAlerts.Add(new AnomalyAlert { InstanceId = Pc, Metric = AnomalyMetrics.Cpu, Status = AnomalyAlertStatus.Closed, DetectedUtc = window.AddMinutes(20) });
        await new CpuAnomalyDetector().DetectAsync(ctx);
        Assert.Empty(ctx.NewAlerts); // this window was already alerted on and closed

        // Moving that alert's detection a day back puts it outside this window, so the spike
        // alerts again.
        ctx.ExistingAlerts[0].DetectedUtc = window.AddDays(-1);
        await new CpuAnomalyDetector().DetectAsync(ctx);
        Assert.Single(ctx.NewAlerts);
    }

    [Fact]
    public void SuppressorScopeExpiryAndScheduleDecideAMatch()
    {
        var now = DateTime.UtcNow;
        // The evidence lists chrome.exe among the top processes, which is what the process-name
        // scope is matched against.
        var alert = new AnomalyAlert { InstanceId = Pc, Metric = "cpu", EvidenceJson = "{\"TopProcesses\":[{\"ProcessName\":\"chrome.exe\"}]}", DetectedUtc = now };

        // "*" matches any instance, and the process name is expected to match regardless of case.
        Assert.True(AnomalySuppressorMatcher.Matches(new AnomalySuppressor { InstanceId = "*", ProcessName = "CHROME.EXE" }, alert, "d-1", now));
        // The next four each fail on one field: a different metric, a different directory, an
        // expiry one minute ago, or Active set to false.
        Assert.False(AnomalySuppressorMatcher.Matches(new AnomalySuppressor { Metric = "ram" }, alert, "d-1", now));
        Assert.False(AnomalySuppressorMatcher.Matches(new AnomalySuppressor { DirectoryId = "d-2" }, alert, "d-1", now));
        Assert.False(AnomalySuppressorMatcher.Matches(new AnomalySuppressor { ExpiresUtc = now.AddMinutes(-1) }, alert, "d-1", now));
        Assert.False(AnomalySuppressorMatcher.Matches(new AnomalySuppressor { Active = false }, alert, "d-1", now));

        // A Wednesday at 03:30, used as the point in time for the schedule checks.
        var wednesday = new DateTime(2025, 1, 8, 3, 30, 0);
        Assert.True(AnomalySuppressorMatcher.CronCovers("Mon-Fri 03:00-04:00", wednesday));
        // At 04:00 the range no longer covers the time, so the end of a range is exclusive.
        Assert.False(AnomalySuppressorMatcher.CronCovers("Mon-Fri 03:00-04:00", wednesday.AddMinutes(30)));
        Assert.False(AnomalySuppressorMatcher.CronCovers("Sat,Sun", wednesday));
        // A range whose end is earlier than its start wraps past midnight, so 03:30 is covered.
        Assert.True(AnomalySuppressorMatcher.CronCovers("22:00-04:00", wednesday));
        // Text the schedule parser does not understand, such as "weekdays", covers nothing.
        Assert.False(AnomalySuppressorMatcher.CronCovers("weekdays", wednesday));
    }
}
