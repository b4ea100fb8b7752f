/*
 * Runs four scheduled jobs that pass data to each other only through database tables. Aggregation
 * writes the per-window rows that the baseline and cohort jobs summarise, and detection reads all
 * three kinds of row to raise alerts, so each job sees only what earlier runs have already saved.
 * Every public method opens its own short-lived WsmContext from the factory. The jobs, bulk
 * actions and suppressor edits log and swallow their exceptions, while the single-alert actions
 * and most queries let exceptions reach the caller. The remaining methods change alert status one
 * alert at a time or through set-based updates, manage suppressor rules, and read alerts,
 * workspaces and chart points for display.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AnomalyDetection;
using Models.AnomalyDetection.Context;
using Models.AnomalyDetection.Detector;
using Models.Context;
using Models.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.AnomalyDetection;
using Services.AnomalyDetection.Aggregators;
using Utilities;

namespace Services
{
    /// <summary>
    /// The anomaly pipeline over the agent's samples, keyed by computer name as InstanceId (as the
    /// Stats, processes and anomaly tables are):
    /// RunAggregateStatsAsync turns Stats and startup metrics into 15-minute rows
    /// (AnomalyMetricAggregates through the IMetricAggregator plugins, WorkspaceStatsAgg15 for the
    /// charts); RunUpdateBaselinesAsync learns each instance's normal from its last 7 days;
    /// RunUpdateCohortsAsync learns the normal of bundle/compute/region peers per hour of week;
    /// RunDetectAnomaliesAsync hands the latest windows to the IAnomalyMetricDetector plugins and
    /// saves what no suppressor covers. Stats and process times are the server's local time
    /// (StatService stamps DateTime.Now); every other time here is UTC.
    /// </summary>
    public class AnomalyDetectionService : IAnomalyDetectionService
    {
        /// <summary>
        /// Label stored in WorkspaceBaseline.Window. Detection loads only baselines carrying this
        /// exact label.
        /// </summary>
        private const string BaselineWindow = "7d";
        private const int BaselineDays = 7;
        /// <summary>
        /// An instance with fewer aggregate windows than this in the baseline period gets no new
        /// baseline.
        /// </summary>
        private const int MinBaselineWindows = 8;
        private const int CohortDays = 28;
        /// <summary>
        /// A cohort group counts distinct instances, compared case-insensitively. Groups with fewer
        /// instances than this are skipped.
        /// </summary>
        private const int MinCohortInstances = 3;
        /// <summary>How many complete windows each aggregate and detect run goes back over.</summary>
        private const int WindowsPerRun = 2;
        /// <summary>
        /// Caps how many instance ids go into one Contains query. Each chunk also gets its own
        /// context and save.
        /// </summary>
        private const int InstanceChunk = 200;
        /// <summary>
        /// Converts the agent's byte counts, e.g. 2147483648 bytes of free disk becomes 2.0 GB.
        /// </summary>
        private const double BytesPerGb = 1024d * 1024d * 1024d;
        private const double BytesPerMb = 1024d * 1024d;

        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        private readonly IEnumerable<IMetricAggregator> _aggregators;
        private readonly IEnumerable<IAnomalyMetricDetector> _detectors;

        public AnomalyDetectionService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService,
            IEnumerable<IMetricAggregator> aggregators, IEnumerable<IAnomalyMetricDetector> detectors)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;
            _aggregators = aggregators;
            _detectors = detectors;
        }

        #region Jobs

        /// <summary>
        /// Aggregates the last two complete windows, so a run every 16 minutes covers each window
        /// at least once and picks up samples the queues saved late. Rerunning a window replaces its
        /// rows.
        /// </summary>
        public async Task RunAggregateStatsAsync()
        {
            try
            {
                // current is the start of the window still in progress. With 15-minute windows, a
                // run at 10:07 gives current 10:00 and aggregates 09:30 and then 09:45. The older
                // window goes first because each window reads the previous window's saved rows for
                // its deltas and snapshots.
                var current = AnomalyMetricProfile.WindowStart(DateTime.UtcNow);
                for (var i = WindowsPerRun; i >= 1; i--)
                    await AggregateWindowAsync(current - i * AnomalyMetricProfile.WindowLength, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Each window saves on its own, so a window finished before the failure stays
                // saved while later windows are skipped until the next run.
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(RunAggregateStatsAsync), LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// Builds one window's aggregation input and lets every aggregator plugin and
        /// UpsertStatsAgg15Async stage their rows on the same context. Everything staged is written
        /// by a single save at the end.
        /// </summary>
        private async Task AggregateWindowAsync(DateTime windowStartUtc, CancellationToken ct)
        {
            var windowEndUtc = windowStartUtc + AnomalyMetricProfile.WindowLength;
            // Stats rows are stamped in server local time, so the UTC window bounds are converted
            // before filtering. The bounds are half-open: start is included, end is excluded.
            var fromLocal = ToLocal(windowStartUtc);
            var toLocal = ToLocal(windowEndUtc);

            using var db = _contextFactory.CreateDbContext();

            // Rows without a ComputeTypeName are dropped because that field becomes the
            // InstanceId.
            var stats = await db.Stats.AsNoTracking()
                .Where(s => s.Updatetime >= fromLocal && s.Updatetime < toLocal && s.ComputeTypeName != null)
                .Select(s => new { s.ComputeTypeName, s.ProcessorInUse, s.MemoryInUse, s.RootAvailable, s.UserAvailable, s.NetworkReceived, s.NetworkSent })
                .ToListAsync(ct);

            // Startup metrics carry UTC times, so they are filtered on the UTC bounds directly.
            var startups = await db.WorkspaceStartupMetrics.AsNoTracking()
                .Where(s => s.BaselineUtc >= windowStartUtc && s.BaselineUtc < windowEndUtc)
                .Select(s => new { s.ComputeTypeName, s.TotalMs })
                .ToListAsync(ct);

            // A window with no samples at all changes nothing, and any rows saved for it earlier
            // stay as they were.
            if (stats.Count == 0 && startups.Count == 0)
                return;

            var previousStart = windowStartUtc - AnomalyMetricProfile.WindowLength;
            // The previous window's percentiles are handed to the aggregators through
            // ctx.PreviousAggregates. They exist only if that window was aggregated and saved
            // before this one.
            var previous = await db.AnomalyMetricAggregates.AsNoTracking()
                .Where(a => a.WindowStartUtc == previousStart)
                .Select(a => new { a.InstanceId, a.MetricName, a.Min, a.Max, a.P50, a.P90, a.P95, a.P99 })
                .ToListAsync(ct);

            var ctx = new MetricAggregationContext
            {
                WindowStartUtc = windowStartUtc,
                Stats = stats.Select(s => new RawStatsSample
                {
                    InstanceId = s.ComputeTypeName.Trim(),
                    CpuPct = s.ProcessorInUse,
                    RamPct = s.MemoryInUse,
                    RootFreeGb = s.RootAvailable / BytesPerGb,
                    UserFreeGb = s.UserAvailable / BytesPerGb,
                    NetRecvMb = s.NetworkReceived / BytesPerMb,
                    NetSentMb = s.NetworkSent / BytesPerMb
                }).ToList(),
                StartupMetrics = startups.Select(s => (s.ComputeTypeName, (double)s.TotalMs)).ToList()
            };
            // Keyed by (InstanceId, MetricName). If a key appears twice, the later row overwrites
            // the earlier one.
            foreach (var p in previous)
                ctx.PreviousAggregates[(p.InstanceId, p.MetricName)] = new PreviousAggregateSnapshot
                {
                    Min = p.Min, Max = p.Max, P50 = p.P50, P90 = p.P90, P95 = p.P95, P99 = p.P99
                };

            // Aggregators run one after another in registration order, all on the same db and ctx.
            foreach (var aggregator in _aggregators)
                await aggregator.AggregateAsync(db, ctx, ct);

            await UpsertStatsAgg15Async(db, ctx, fromLocal, toLocal, ct);

            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// One WorkspaceStatsAgg15 row per instance in the window. The disk deltas are this
        /// window's lowest free space minus the previous window's; network is the sum of the
        /// samples (each is the traffic of its own interval); ProcCountMax is the largest total
        /// process count of one agent report in the window.
        /// </summary>
        private static async Task UpsertStatsAgg15Async(WsmContext db, MetricAggregationContext ctx, DateTime fromLocal, DateTime toLocal, CancellationToken ct)
        {
            // Groups samples by instance ignoring case, so "PC1" and "pc1" make one row; the key
            // keeps the first casing seen. Blank ids are skipped.
            var groups = ctx.Stats.Where(x => !string.IsNullOrWhiteSpace(x.InstanceId)).GroupBy(x => x.InstanceId, StringComparer.OrdinalIgnoreCase).ToList();
            if (groups.Count == 0)
                return;

            var ids = groups.Select(g => g.Key).ToList();
            var previousStart = ctx.WindowStartUtc - AnomalyMetricProfile.WindowLength;
            // Loaded with tracking because the current window's rows are updated in place. The
            // previous window's rows are only read, for the disk deltas.
            var rows = await db.WorkspaceStatsAgg15
                .Where(x => ids.Contains(x.InstanceId) && (x.WindowStartUtc == ctx.WindowStartUtc || x.WindowStartUtc == previousStart))
                .ToListAsync(ct);

            // Rows from one agent report share a CreatedDate, so summing ProcessCount per
            // (instance, CreatedDate) gives that report's total, and the max over reports is kept.
            // Example: reports at 10:01 totalling 40+5=45 and at 10:06 totalling 50 give 50.
            var procCounts = (await db.WorkspaceProcesses.AsNoTracking()
                    .Where(p => ids.Contains(p.ComputeTypeName) && p.CreatedDate >= fromLocal && p.CreatedDate < toLocal)
                    .GroupBy(p => new { p.ComputeTypeName, p.CreatedDate })
                    .Select(g => new { g.Key.ComputeTypeName, Count = g.Sum(p => (int)p.ProcessCount) })
                    .ToListAsync(ct))
                .GroupBy(x => x.ComputeTypeName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Max(x => x.Count), StringComparer.OrdinalIgnoreCase);

            foreach (var g in groups)
            {
                var cpu = g.Select(x => x.CpuPct).ToList();
                var ram = g.Select(x => x.RamPct).ToList();
                // Lowest free space over the window's samples, converted to decimal for the row's
                // columns.
                var rootMin = (decimal)g.Min(x => x.RootFreeGb);
                var userMin = (decimal)g.Min(x => x.UserFreeGb);
                // The previous window's row exists only if that window had samples and was saved
                // earlier. Otherwise both deltas stay null.
                var prev = rows.FirstOrDefault(r => r.WindowStartUtc == previousStart && string.Equals(r.InstanceId, g.Key, StringComparison.OrdinalIgnoreCase));

                // The row is created only if this window has none yet; an existing row is
                // overwritten field by field.
                var row = rows.FirstOrDefault(r => r.WindowStartUtc == ctx.WindowStartUtc && string.Equals(r.InstanceId, g.Key, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    row = new WorkspaceStatsAgg15 { InstanceId = g.Key, WindowStartUtc = ctx.WindowStartUtc, CreatedUtc = DateTime.UtcNow };
                    db.WorkspaceStatsAgg15.Add(row);
                }

                row.CpuP50 = Round2(StatsHelpers.Quantile(cpu, 0.50));
                row.CpuP90 = Round2(StatsHelpers.Quantile(cpu, 0.90));
                row.CpuMax = Round2(cpu.Max());
                row.RamP50 = Round2(StatsHelpers.Quantile(ram, 0.50));
                row.RamP90 = Round2(StatsHelpers.Quantile(ram, 0.90));
                row.RamMax = Round2(ram.Max());
                row.RootFreeGbMin = Math.Round(rootMin, 2);
                // Negative means the disk filled up. Example: a minimum of 20.50 GB now against
                // 21.00 GB before gives -0.50.
                row.RootFreeDeltaGb = prev?.RootFreeGbMin != null ? Math.Round(rootMin - prev.RootFreeGbMin.Value, 2) : null;
                row.UserFreeGbMin = Math.Round(userMin, 2);
                row.UserFreeDeltaGb = prev?.UserFreeGbMin != null ? Math.Round(userMin - prev.UserFreeGbMin.Value, 2) : null;
                row.NetRecvMb = Round2(g.Sum(x => x.NetRecvMb));
                row.NetSentMb = Round2(g.Sum(x => x.NetSentMb));
                // Null, not zero, when no process rows fall in the window.
                row.ProcCountMax = procCounts.TryGetValue(g.Key, out var pc) ? pc : null;
            }
        }

        /// <summary>
        /// For each instance and detected metric with at least 8 windows in the last 7 days: the
        /// median of the window values as Center and 1.4826 × MAD (never below the metric's
        /// floor) as Dispersion, under the "7d" label. Instances with fewer windows keep whatever
        /// baseline they had.
        /// </summary>
        public async Task RunUpdateBaselinesAsync()
        {
            try
            {
                var since = DateTime.UtcNow.AddDays(-BaselineDays);
                // Only metrics that some detector handles are baselined. A metric shared by
                // several detectors is listed once.
                var metrics = _detectors.Select(d => d.MetricName).Distinct().ToList();

                List<string> instances;
                using (var db = _contextFactory.CreateDbContext())
                {
                    // A separate short context only collects the distinct instance ids, so each
                    // chunk below can run on a fresh context.
                    instances = await db.AnomalyMetricAggregates.AsNoTracking()
                        .Where(a => a.WindowStartUtc >= since && metrics.Contains(a.MetricName))
                        .Select(a => a.InstanceId).Distinct().ToListAsync();
                }

                foreach (var chunk in instances.Chunk(InstanceChunk))
                {
                    using var db = _contextFactory.CreateDbContext();
                    var values = await db.AnomalyMetricAggregates.AsNoTracking()
                        .Where(a => a.WindowStartUtc >= since && metrics.Contains(a.MetricName) && chunk.Contains(a.InstanceId))
                        .ToListAsync();
                    var existing = await db.WorkspaceBaselines
                        .Where(b => chunk.Contains(b.InstanceId) && b.Window == BaselineWindow)
                        .ToListAsync();

                    // The (InstanceId, MetricName) tuple groups by exact, case-sensitive string
                    // match.
                    foreach (var g in values.GroupBy(a => (a.InstanceId, a.MetricName)))
                    {
                        // Example: an instance with 6 windows in the last 7 days is skipped and
                        // keeps its old baseline row unchanged.
                        if (g.Count() < MinBaselineWindows)
                            continue;

                        // AnomalyMetricProfile.WindowValue chooses which figure of each aggregate
                        // row represents the window for this metric.
                        var xs = g.Select(a => (double)AnomalyMetricProfile.WindowValue(g.Key.MetricName, a)).ToList();
                        // MinSigma is the per-metric floor passed to RobustCenterAndSigma.
                        var (center, sigma) = StatsHelpers.RobustCenterAndSigma(xs, AnomalyMetricProfile.MinSigma(g.Key.MetricName));

                        // Matches an existing baseline in memory by exact InstanceId and Metric.
                        // If none matches, a new tracked row is added.
                        var baseline = existing.FirstOrDefault(b => b.InstanceId == g.Key.InstanceId && b.Metric == g.Key.MetricName);
                        if (baseline == null)
                        {
                            baseline = new WorkspaceBaseline { InstanceId = g.Key.InstanceId, Metric = g.Key.MetricName, Window = BaselineWindow };
                            db.WorkspaceBaselines.Add(baseline);
                        }

                        baseline.Center = Math.Round((decimal)center, 4);
                        baseline.Dispersion = Math.Round((decimal)sigma, 4);
                        baseline.UpdatedUtc = DateTime.UtcNow;
                    }

                    // One save per chunk. If a later chunk fails, earlier chunks stay saved and
                    // the catch ends the run.
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(RunUpdateBaselinesAsync), LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// For each detected metric: the window values of the last 28 days, joined to their
        /// workspace by computer name, grouped by bundle, compute type, region and hour of week
        /// (UTC), give P50/P90/P95/P99. A group needs at least three instances, so a lone
        /// workspace is never its own cohort. Workspaces missing any key field are left out.
        /// </summary>
        public async Task RunUpdateCohortsAsync()
        {
            try
            {
                var since = DateTime.UtcNow.AddDays(-CohortDays);
                // Each metric gets its own context and save, so one metric's failure stops the
                // remaining metrics but keeps those already saved.
                foreach (var metric in _detectors.Select(d => d.MetricName).Distinct())
                {
                    using var db = _contextFactory.CreateDbContext();

                    // Inner join, so aggregates whose InstanceId matches no workspace ComputerName
                    // are dropped along with workspaces missing bundle, compute type or region.
                    var rows = await (from a in db.AnomalyMetricAggregates.AsNoTracking()
                                      join w in db.DirectoryWorkspaces.AsNoTracking() on a.InstanceId equals w.ComputerName
                                      where a.MetricName == metric && a.WindowStartUtc >= since &&
                                            w.BundleId != null && w.ComputeTypeName != null && w.Region != null
                                      select new { w.BundleId, w.ComputeTypeName, w.Region, a.InstanceId, a.WindowStartUtc, a.P50, a.Min })
                        .ToListAsync();

                    // Loaded with tracking so existing bands for this metric can be updated in
                    // place.
                    var existing = await db.CohortBands.Where(c => c.Metric == metric).ToListAsync();

                    // HourOfWeek is taken from the window start in UTC. Each key therefore pools
                    // every window of that weekly hour across the 28 days.
                    foreach (var g in rows.GroupBy(r => (r.BundleId, r.ComputeTypeName, r.Region, Hour: AnomalyMetricProfile.HourOfWeek(r.WindowStartUtc))))
                    {
                        // Example: five windows all from two instances still count as two
                        // instances, so the group is skipped. A band that already exists for it
                        // keeps its old values; it is neither refreshed nor deleted.
                        if (g.Select(r => r.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() < MinCohortInstances)
                            continue;

                        // Every window adds one value, so an instance with more windows in the
                        // group weighs more in the quantiles. The value is the window's P50 where
                        // HighIsBad holds for the metric and its Min otherwise.
                        var xs = g.Select(r => (double)(AnomalyMetricProfile.HighIsBad(metric) ? r.P50 : r.Min)).ToList();
                        var band = existing.FirstOrDefault(c => c.BundleId == g.Key.BundleId && c.ComputeTypeName == g.Key.ComputeTypeName &&
                                                                c.Region == g.Key.Region && c.HourOfWeek == g.Key.Hour);
                        if (band == null)
                        {
                            band = new CohortBand
                            {
                                BundleId = g.Key.BundleId, ComputeTypeName = g.Key.ComputeTypeName, Region = g.Key.Region,
                                HourOfWeek = g.Key.Hour, Metric = metric
                            };
                            db.CohortBands.Add(band);
                        }

                        // Quantiles are taken over the pooled window values and rounded to four
                        // decimals.
                        band.P50 = Math.Round((decimal)StatsHelpers.Quantile(xs, 0.50), 4);
                        band.P90 = Math.Round((decimal)StatsHelpers.Quantile(xs, 0.90), 4);
                        band.P95 = Math.Round((decimal)StatsHelpers.Quantile(xs, 0.95), 4);
                        band.P99 = Math.Round((decimal)StatsHelpers.Quantile(xs, 0.99), 4);
                        band.UpdatedUtc = DateTime.UtcNow;
                    }

                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(RunUpdateCohortsAsync), LoggingSeverity.Error, ex);
            }
        }

        public async Task RunDetectAnomaliesAsync()
        {
            try
            {
                // The saved count is discarded here; exceptions are logged instead of thrown.
                await DetectNewAnomaliesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(RunDetectAnomaliesAsync), LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// Looks at the latest of the last two complete windows of each instance and metric, lets
        /// every detector add its alerts, and saves those no live suppressor covers (with the
        /// window's top processes in the evidence for CPU and RAM). Returns how many were saved.
        /// </summary>
        public async Task<int> DetectNewAnomaliesAsync(CancellationToken ct = default)
        {
            var nowUtc = DateTime.UtcNow;
            // The window still in progress is excluded. Only the two complete windows before it
            // are read.
            var current = AnomalyMetricProfile.WindowStart(nowUtc);
            var fromWindow = current - WindowsPerRun * AnomalyMetricProfile.WindowLength;
            var metrics = _detectors.Select(d => d.MetricName).Distinct().ToList();

            using var db = _contextFactory.CreateDbContext();

            // Keeps the newest row per (InstanceId, MetricName). Example: at 10:07 the range is
            // [09:30, 10:00); if the 09:45 aggregate is not written yet, the 09:30 one is used
            // instead.
            var latest = (await db.AnomalyMetricAggregates.AsNoTracking()
                    .Where(a => a.WindowStartUtc >= fromWindow && a.WindowStartUtc < current && metrics.Contains(a.MetricName))
                    .ToListAsync(ct))
                .GroupBy(a => (a.InstanceId, a.MetricName))
                .Select(g => g.OrderByDescending(a => a.WindowStartUtc).First())
                .ToList();
            if (latest.Count == 0)
                return 0;

            var ids = latest.Select(a => a.InstanceId).Distinct().ToList();

            // Every detector receives this same context and database connection, and the maps
            // below are filled before any detector runs.
            var ctx = new AnomalyDetectionContext { Db = db, NowUtc = nowUtc, LatestAggregates = latest };

            foreach (var b in await db.WorkspaceBaselines.AsNoTracking()
                         .Where(b => ids.Contains(b.InstanceId) && b.Window == BaselineWindow).ToListAsync(ct))
                ctx.Baselines[(b.InstanceId, b.Metric)] = b;

            // Only the listed fields are projected. TryAdd keeps the first workspace when two
            // share a computer name.
            foreach (var w in await db.DirectoryWorkspaces.AsNoTracking()
                         .Where(w => ids.Contains(w.ComputerName))
                         .Select(w => new DirectoryWorkspace
                         {
                             ComputerName = w.ComputerName, WorkSpId = w.WorkSpId, Username = w.Username, BundleId = w.BundleId,
                             ComputeTypeName = w.ComputeTypeName, Region = w.Region, DirectoryId = w.DirectoryId
                         }).ToListAsync(ct))
                ctx.Workspaces.TryAdd(w.ComputerName, w);

            var bundles = ctx.Workspaces.Values.Select(w => w.BundleId).Where(b => b != null).Distinct().ToList();
            // Bands for every hour of week of the relevant bundles and metrics are loaded. Picking
            // the hour is left to the detectors.
            foreach (var c in await db.CohortBands.AsNoTracking()
                         .Where(c => bundles.Contains(c.BundleId) && metrics.Contains(c.Metric)).ToListAsync(ct))
                ctx.CohortBands[(c.BundleId, c.ComputeTypeName, c.Region, c.HourOfWeek, c.Metric)] = c;

            // Open and acknowledged alerts of any age, plus any alert detected since fromWindow
            // whatever its status.
            ctx.ExistingAlerts = await db.AnomalyAlerts.AsNoTracking()
                .Where(a => ids.Contains(a.InstanceId) &&
                            (a.Status == AnomalyAlertStatus.Open || a.Status == AnomalyAlertStatus.Acknowledged || a.DetectedUtc >= fromWindow))
                .ToListAsync(ct);

            // Detectors run sequentially in registration order and add their alerts to
            // ctx.NewAlerts.
            foreach (var detector in _detectors)
                await detector.DetectAsync(ctx, ct);

            if (ctx.NewAlerts.Count == 0)
                return 0;

            // Evidence is added before suppression, so suppressed alerts are enriched too but then
            // dropped.
            await AddProcessEvidenceAsync(db, ctx, ct);

            // Active is filtered in the database. IsLive is checked in memory against the same
            // nowUtc used for matching.
            var suppressors = (await db.AnomalySuppressors.AsNoTracking().Where(s => s.Active).ToListAsync(ct))
                .Where(s => AnomalySuppressorMatcher.IsLive(s, nowUtc)).ToList();

            var saved = 0;
            foreach (var alert in ctx.NewAlerts)
            {
                // When the instance has no workspace, ws is null and the matcher receives a null
                // DirectoryId.
                ctx.Workspaces.TryGetValue(alert.InstanceId, out var ws);
                // One matching live suppressor is enough to drop the alert; it is neither saved
                // nor counted.
                if (suppressors.Any(s => AnomalySuppressorMatcher.Matches(s, alert, ws?.DirectoryId, nowUtc)))
                    continue;

                db.AnomalyAlerts.Add(alert);
                saved++;
            }

            // Only alerts added above are written, in one save. The return value counts exactly
            // those.
            await db.SaveChangesAsync(ct);
            return saved;
        }

        /// <summary>
        /// Adds the three processes that used the most CPU (for a CPU alert) or memory (for a RAM
        /// alert) in the alert's window to its evidence as TopProcesses.
        /// </summary>
        private static async Task AddProcessEvidenceAsync(WsmContext db, AnomalyDetectionContext ctx, CancellationToken ct)
        {
            foreach (var alert in ctx.NewAlerts.Where(a => a.Metric == AnomalyMetrics.Cpu || a.Metric == AnomalyMetrics.Ram))
            {
                // The detector's EvidenceJson must be a JSON object holding WindowStartUtc. That
                // time is converted to server local time because WorkspaceProcesses are stamped
                // locally.
                var evidence = JObject.Parse(alert.EvidenceJson);
                var windowStart = evidence.Value<DateTime>("WindowStartUtc");
                var fromLocal = ToLocal(windowStart);
                var toLocal = ToLocal(windowStart + AnomalyMetricProfile.WindowLength);

                // Averages each process's CPU and memory over all rows in the window, one result
                // per ProcessName, in the database.
                var processes = await db.WorkspaceProcesses.AsNoTracking()
                    .Where(p => p.ComputeTypeName == alert.InstanceId && p.CreatedDate >= fromLocal && p.CreatedDate < toLocal)
                    .GroupBy(p => p.ProcessName)
                    .Select(g => new
                    {
                        ProcessName = g.Key,
                        AvgCpuPct = g.Average(p => (double)p.ProcessorUsage),
                        AvgMemory = g.Average(p => (double)p.MemoryUsage)
                    })
                    .ToListAsync(ct);

                // A CPU alert ranks by average CPU, a RAM alert by average memory, and the top
                // three are kept.
                var top = (alert.Metric == AnomalyMetrics.Cpu
                        ? processes.OrderByDescending(p => p.AvgCpuPct)
                        : processes.OrderByDescending(p => p.AvgMemory))
                    .Take(3).ToList();
                // With no process rows in the window the evidence is left untouched rather than
                // given an empty list.
                if (top.Count == 0)
                    continue;

                // Each entry has ProcessName, AvgCpuPct and AvgMemory. The JSON is written back
                // without indentation.
                evidence["TopProcesses"] = JArray.FromObject(top);
                alert.EvidenceJson = evidence.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Deletes alerts detected before the statistics retention (PortalConfiguration.RetentionDays,
        /// 60 days when unset, as LogCleanup reads it) and turns off suppressors past their expiry.
        /// </summary>
        public async Task CleanupAlertsJob()
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                // Reads the first configuration row; a missing row or a null RetentionDays gives
                // 60. Example: 30 deletes every alert detected more than 30 days before now.
                var days = await db.PortalConfiguration.Select(p => p.RetentionDays).FirstOrDefaultAsync() ?? 60;
                var nowUtc = DateTime.UtcNow;
                var cutoff = nowUtc.AddDays(-days);

                // Set-based delete that runs at once without SaveChanges and removes alerts of
                // every status.
                await db.AnomalyAlerts.Where(a => a.DetectedUtc < cutoff).ExecuteDeleteAsync();
                // Expired suppressors are deactivated, not deleted. Rules without an expiry are
                // never touched here.
                await db.AnomalySuppressors.Where(s => s.Active && s.ExpiresUtc != null && s.ExpiresUtc <= nowUtc)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.Active, false));
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(CleanupAlertsJob), LoggingSeverity.Error, ex);
            }
        }

        #endregion

        #region Alert actions

        /// <summary>
        /// Records who acknowledged and when; an open alert becomes Acknowledged, a closed or
        /// suppressed one keeps its status. Null when no alert has the id.
        /// </summary>
        public async Task<AnomalyAlert> AcknowledgeAlert(long id, string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var alert = await db.AnomalyAlerts.FirstOrDefaultAsync(a => a.Id == id);
            if (alert == null)
                return null;

            if (alert.Status == AnomalyAlertStatus.Open)
                alert.Status = AnomalyAlertStatus.Acknowledged;
            // Cut to 50 characters; a null username stays null. Acknowledging again overwrites the
            // earlier name and time.
            alert.AcknowledgedBy = Truncate(username, 50);
            alert.AcknowledgedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return alert;
        }

        /// <summary>Closes the alert, recording who and when. Null when no alert has the id.</summary>
        public async Task<AnomalyAlert> CloseAlert(long id, string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var alert = await db.AnomalyAlerts.FirstOrDefaultAsync(a => a.Id == id);
            if (alert == null)
                return null;

            // Any status can be closed, including Suppressed. Closing again overwrites ClosedBy
            // and ClosedUtc.
            alert.Status = AnomalyAlertStatus.Closed;
            alert.ClosedBy = Truncate(username, 50);
            alert.ClosedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return alert;
        }

        /// <summary>Open alerts matching the request become Acknowledged.</summary>
        public async Task BulkAcknowledgeAsync(BulkAnomalyActionRequest request)
        {
            // now is taken once so every updated row gets the same timestamp.
            var now = DateTime.UtcNow;
            await BulkAsync(request, q => q.Where(a => a.Status == AnomalyAlertStatus.Open),
                s => s.SetProperty(a => a.Status, AnomalyAlertStatus.Acknowledged).SetProperty(a => a.AcknowledgedUtc, now),
                nameof(BulkAcknowledgeAsync));
        }

        /// <summary>Alerts matching the request that are not closed yet become Closed.</summary>
        public async Task BulkCloseAsync(BulkAnomalyActionRequest request)
        {
            var now = DateTime.UtcNow;
            await BulkAsync(request, q => q.Where(a => a.Status != AnomalyAlertStatus.Closed),
                s => s.SetProperty(a => a.Status, AnomalyAlertStatus.Closed).SetProperty(a => a.ClosedUtc, now),
                nameof(BulkCloseAsync));
        }

        /// <summary>Open and acknowledged alerts matching the request become Suppressed.</summary>
        public async Task BulkSuppressAsync(BulkAnomalyActionRequest request)
        {
            // Only the status changes; no timestamp is recorded for suppression.
            await BulkAsync(request,
                q => q.Where(a => a.Status == AnomalyAlertStatus.Open || a.Status == AnomalyAlertStatus.Acknowledged),
                s => s.SetProperty(a => a.Status, AnomalyAlertStatus.Suppressed),
                nameof(BulkSuppressAsync));
        }

        /// <summary>
        /// Applies the request's filters and then the action's eligibility filter, and runs one
        /// UPDATE in the database without loading any alert. Errors are logged under the caller's
        /// name.
        /// </summary>
        private async Task BulkAsync(BulkAnomalyActionRequest request, Func<IQueryable<AnomalyAlert>, IQueryable<AnomalyAlert>> eligible,
            Action<Microsoft.EntityFrameworkCore.Query.UpdateSettersBuilder<AnomalyAlert>> set, string function)
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                await eligible(FilterAlerts(db.AnomalyAlerts, request)).ExecuteUpdateAsync(set);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", function, LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// Each filter that is set narrows the rows: metric, severity and status equal, detection
        /// time from FromUtc (inclusive) to ToUtc (exclusive).
        /// </summary>
        internal static IQueryable<AnomalyAlert> FilterAlerts(IQueryable<AnomalyAlert> q, BulkAnomalyActionRequest r)
        {
            // A null request adds no filter at all. For example, BulkCloseAsync(null) closes every
            // alert that is not already closed.
            if (r == null)
                return q;
            // A blank or whitespace-only metric counts as unset.
            if (!string.IsNullOrWhiteSpace(r.Metric))
                q = q.Where(a => a.Metric == r.Metric);
            if (r.Severity.HasValue)
                q = q.Where(a => a.Severity == r.Severity.Value);
            if (r.Status.HasValue)
                q = q.Where(a => a.Status == r.Status.Value);
            if (r.FromUtc.HasValue)
                q = q.Where(a => a.DetectedUtc >= r.FromUtc.Value);
            // With both bounds set, FromUtc 09:00 and ToUtc 10:00 include an alert at 09:00 but
            // not one at 10:00.
            if (r.ToUtc.HasValue)
                q = q.Where(a => a.DetectedUtc < r.ToUtc.Value);
            return q;
        }

        /// <summary>
        /// Saves the rule (CreatedUtc now when unset); when AnomolyId names an alert, that alert
        /// becomes Suppressed. Later detections the rule covers are not saved.
        /// </summary>
        public async Task CreateSuppressor(long AnomoloyId, AnomalySuppressor entity)
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                // An id of zero or less means the rule is saved without suppressing any alert.
                if (AnomoloyId > 0)
                {
                    var alert = await db.AnomalyAlerts.FirstOrDefaultAsync(a => a.Id == AnomoloyId);
                    // An unknown id is ignored and the rule is still saved.
                    if (alert != null)
                        alert.Status = AnomalyAlertStatus.Suppressed;
                }

                // Resetting the id makes the rule insert as a new row whatever id the caller sent.
                entity.Id = 0;
                if (entity.CreatedUtc == default)
                    entity.CreatedUtc = DateTime.UtcNow;
                db.AnomalySuppressors.Add(entity);
                // The alert's status change and the new rule are written in one save.
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(CreateSuppressor), LoggingSeverity.Error, ex);
            }
        }

        public async Task DeleteSuppressor(int id)
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                // Removes the row outright. An id that matches nothing is a no-op.
                await db.AnomalySuppressors.Where(s => s.Id == id).ExecuteDeleteAsync();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(DeleteSuppressor), LoggingSeverity.Error, ex);
            }
        }

        #endregion

        #region Queries

        /// <summary>
        /// Fills filter.Items with the alerts matching its set fields (directory through the
        /// workspace, metric, severity, status, detection time FromUtc inclusive to ToUtc
        /// exclusive), newest first, with their workspace's details.
        /// </summary>
        public async Task<AnomalyDirectoryWorkspaceDto> FetchAnomalyStatsAsync(AnomalyDirectoryWorkspaceDto filter)
        {
            // A null filter becomes an empty one, which matches every alert.
            filter ??= new AnomalyDirectoryWorkspaceDto();
            try
            {
                using var db = _contextFactory.CreateDbContext();
                // Reuses the bulk filters so list and bulk actions select the same alerts for the
                // same fields.
                var q = FilterAlerts(db.AnomalyAlerts.AsNoTracking(), new BulkAnomalyActionRequest
                {
                    Metric = filter.Metric, Severity = filter.Severity, Status = filter.Status, FromUtc = filter.FromUtc, ToUtc = filter.ToUtc
                });
                // Becomes a subquery on workspaces. Alerts whose instance has no workspace drop
                // out whenever DirectoryId is set.
                if (!string.IsNullOrWhiteSpace(filter.DirectoryId))
                    q = q.Where(a => db.DirectoryWorkspaces.Any(w => w.ComputerName == a.InstanceId && w.DirectoryId == filter.DirectoryId));

                // Id breaks ties between alerts with the same detection time, keeping the order
                // stable.
                var alerts = await q.OrderByDescending(a => a.DetectedUtc).ThenByDescending(a => a.Id).ToListAsync();
                var workspaces = await WorkspacesByComputerNameAsync(db, alerts.Select(a => a.InstanceId));

                filter.Items = alerts.Select(a =>
                {
                    // A null InstanceId is looked up as "", which never matches, so w stays null.
                    workspaces.TryGetValue(a.InstanceId ?? "", out var w);
                    // The alert's own WorkSpId and Username take precedence over the workspace's.
                    // DirectoryWorkSpaceId is 0 when no workspace is found.
                    return new AnomalyIndexLineDto
                    {
                        Id = a.Id,
                        DetectedUtc = a.DetectedUtc,
                        WorkSpId = a.WorkSpId ?? w?.WorkSpId,
                        DirectoryWorkSpaceId = w?.DirectoryWorkspaceId ?? 0,
                        InstanceId = a.InstanceId ?? "",
                        Username = a.Username ?? w?.Username,
                        Metric = a.Metric ?? "",
                        Severity = a.Severity,
                        Score = a.Score,
                        Observed = a.Observed,
                        BundleId = w?.BundleId,
                        ComputeTypeName = w?.ComputeTypeName,
                        Region = w?.Region,
                        DirectoryId = w?.DirectoryId,
                        Status = a.Status,
                        EvidenceJson = a.EvidenceJson
                    };
                }).ToList();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AnomalyDetectionService", nameof(FetchAnomalyStatsAsync), LoggingSeverity.Error, ex);
            }
            // On error the filter comes back with whatever Items it held on entry.
            return filter;
        }

        /// <summary>Every alert of the instance, newest first.</summary>
        public async Task<List<AnomalyListItemDto>> FetchWorkspaceAnomalyStatsAsync(string instanceId)
        {
            using var db = _contextFactory.CreateDbContext();
            // No try/catch here, so database errors reach the caller.
            var alerts = await db.AnomalyAlerts.AsNoTracking().Where(a => a.InstanceId == instanceId)
                .OrderByDescending(a => a.DetectedUtc).ThenByDescending(a => a.Id).ToListAsync();
            var workspaces = await WorkspacesByComputerNameAsync(db, new[] { instanceId });
            // One workspace lookup serves every row, since all the alerts share the instance.
            workspaces.TryGetValue(instanceId ?? "", out var w);

            return alerts.Select(a => new AnomalyListItemDto
            {
                Id = a.Id,
                DetectedUtc = a.DetectedUtc,
                WorkSpId = a.WorkSpId ?? w?.WorkSpId,
                Username = a.Username ?? w?.Username,
                InstanceId = a.InstanceId ?? "",
                Metric = a.Metric ?? "",
                Severity = a.Severity,
                Score = a.Score,
                Observed = a.Observed,
                BundleId = w?.BundleId,
                ComputeTypeName = w?.ComputeTypeName,
                Region = w?.Region,
                DirectoryId = w?.DirectoryId,
                Status = a.Status
            }).ToList();
        }

        /// <summary>The workspace whose computer name (or, failing that, WorkSpaces id) is given.</summary>
        public async Task<DirectoryWorkspace?> FetchAnomalyWorkSpace(string workSpaceId)
        {
            if (string.IsNullOrWhiteSpace(workSpaceId))
                return null;
            using var db = _contextFactory.CreateDbContext();
            // The computer name is tried first; the WorkSpId query runs only when no computer name
            // matches.
            return await db.DirectoryWorkspaces.AsNoTracking().FirstOrDefaultAsync(w => w.ComputerName == workSpaceId)
                   ?? await db.DirectoryWorkspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkSpId == workSpaceId);
        }

        /// <summary>
        /// The instance's 15-minute rows from cutoff on, oldest first: median CPU and RAM (%), lowest
        /// root and user free space (GB).
        /// </summary>
        public async Task<List<AnomalyPointDto>> FetchAnomalyPointsAsync(string instanceId, DateTime cutoff)
        {
            using var db = _contextFactory.CreateDbContext();
            // cutoff is compared with UTC window starts, so callers must pass a UTC time.
            return await db.WorkspaceStatsAgg15.AsNoTracking()
                .Where(x => x.InstanceId == instanceId && x.WindowStartUtc >= cutoff)
                .OrderBy(x => x.WindowStartUtc)
                .Select(x => new AnomalyPointDto { T = x.WindowStartUtc, Cpu = x.CpuP50, Ram = x.RamP50, RootFree = x.RootFreeGbMin, UserFree = x.UserFreeGbMin })
                .ToListAsync();
        }

        /// <summary>The instance's alerts detected from cutoff on, oldest first, as chart markers.</summary>
        public async Task<List<AnomalyAlertPointDto>> FetchAnomalyAlertPointsAsync(string instanceId, DateTime cutoff)
        {
            using var db = _contextFactory.CreateDbContext();
            // cutoff is compared with DetectedUtc, which is UTC.
            return await db.AnomalyAlerts.AsNoTracking()
                .Where(a => a.InstanceId == instanceId && a.DetectedUtc >= cutoff)
                .OrderBy(a => a.DetectedUtc)
                .Select(a => new AnomalyAlertPointDto { T = a.DetectedUtc, Metric = a.Metric, Severity = a.Severity })
                .ToListAsync();
        }

        /// <summary>The active rules, newest first.</summary>
        public async Task<List<AnomalySuppressorListDto>> FetchAnomalySuppressorsAsync()
        {
            using var db = _contextFactory.CreateDbContext();
            // Only the Active flag is checked, so an expired rule stays listed until
            // CleanupAlertsJob deactivates it.
            return await db.AnomalySuppressors.AsNoTracking()
                .Where(s => s.Active)
                .OrderByDescending(s => s.CreatedUtc)
                .Select(s => new AnomalySuppressorListDto
                {
                    Id = s.Id, Metric = s.Metric, InstanceId = s.InstanceId, Contains = s.Contains, ExpiresUtc = s.ExpiresUtc,
                    Note = s.Note, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy
                })
                .ToListAsync();
        }

        #endregion

        private static async Task<Dictionary<string, DirectoryWorkspace>> WorkspacesByComputerNameAsync(WsmContext db, IEnumerable<string> names)
        {
            // Blank names are dropped before querying. An empty list returns an empty map without
            // touching the database.
            var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            // Case-insensitive keys let callers look up names in any casing. TryAdd keeps the
            // first workspace for names that differ only in case.
            var result = new Dictionary<string, DirectoryWorkspace>(StringComparer.OrdinalIgnoreCase);
            if (list.Count == 0)
                return result;
            foreach (var w in await db.DirectoryWorkspaces.AsNoTracking().Where(w => list.Contains(w.ComputerName)).ToListAsync())
                result.TryAdd(w.ComputerName, w);
            return result;
        }

        /// <summary>
        /// Forcing Utc kind makes ToLocalTime convert even a value marked Local, which it would
        /// otherwise return unchanged. The result is marked Unspecified to match the local stamps
        /// stored in Stats and processes. Example: on a server at UTC+2, 10:00 UTC becomes 12:00.
        /// </summary>
        private static DateTime ToLocal(DateTime utc) =>
            DateTime.SpecifyKind(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified);

        /// <summary>
        /// The decimal cast throws OverflowException for NaN, infinity or values outside decimal's
        /// range.
        /// </summary>
        private static decimal Round2(double v) => Math.Round((decimal)v, 2);

        /// <summary>
        /// Null passes through. Example: a 60-character name keeps its first 50 characters.
        /// </summary>
        private static string Truncate(string value, int max) =>
            value != null && value.Length > max ? value[..max] : value;
    }
}
