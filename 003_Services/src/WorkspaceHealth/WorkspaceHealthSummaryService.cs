/*
 * Answers WorkSpace health questions from the portal's database. AnalyseQuestionAsync reads a
 * question with regexes and keyword lists and sets Intent to either an estate count or a
 * single-WorkSpace health check. Estate questions go through BuildEstateSummaryAsync, whose count
 * BuildEstateSummaryAnswerAsync turns into a sentence using the EstateMetrics phrase. A WorkSpace
 * is identified by computer name, or through ResolveCandidatesAsync when the question names none.
 * BuildSummaryAsync then gathers its figures and Assess turns them into findings. Stats and
 * process queries shift the UTC window to server local time through ToLocal, while latency,
 * startup and anomaly queries use UTC directly. Failures are logged and become empty or null
 * results instead of exceptions.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AnomalyDetection;
using Models.Context;
using Models.Dto;
using Services.AnomalyDetection;
using Utilities;

namespace Services.WorkspaceHealth
{
    /// <summary>
    /// Answers the anomaly chat from the portal's own tables: a WorkSpace's health over a window
    /// from its agent samples (Stats), processes, latency, startup times and anomaly alerts, all
    /// found by computer name; and estate-wide counts for "how many WorkSpaces are …" questions.
    /// Questions are read with keyword rules. Stats and process times are the server's local
    /// time, the rest UTC.
    /// </summary>
    public class WorkspaceHealthSummaryService : IWorkspaceHealthSummaryService
    {
        /// <summary>Above these (95th percentile, %) the CPU or memory counts as saturated.</summary>
        private const double HighCpuPct = 90;
        private const double HighMemoryPct = 90;
        /// <summary>Below this much free space (GB) a disk counts as nearly full.</summary>
        private const double LowDiskGb = 2;
        /// <summary>Above this round trip (95th percentile, ms) the session counts as laggy.</summary>
        private const double HighLatencyMs = 150;
        /// <summary>
        /// Days since the last connection after which a WorkSpace counts as unused; the same number
        /// appears in the "unused" answer phrase.
        /// </summary>
        private const int UnusedDays = 30;
        /// <summary>
        /// Cap on returned candidates. The query fetches twice as many rows so that removing
        /// duplicate WorkSpaces ids still leaves up to this many.
        /// </summary>
        private const int MaxCandidates = 20;
        /// <summary>
        /// Binary units, so 3,221,225,472 bytes gives 3.0 GB and 524,288,000 bytes gives 500.0 MB.
        /// </summary>
        private const double BytesPerGb = 1024d * 1024d * 1024d;
        private const double BytesPerMb = 1024d * 1024d;

        /// <summary>
        /// Only the first match is used, and it is kept as typed, so "WS-ABC1" and "ws-abc1" both
        /// match.
        /// </summary>
        private static readonly Regex WorkspaceIdRegex = new(@"\bws-[a-z0-9]+\b", RegexOptions.IgnoreCase);
        private static readonly Regex EmailRegex = new(@"\b[a-z0-9._%+-]+@[a-z0-9.-]+\.[a-z]{2,}\b", RegexOptions.IgnoreCase);
        private static readonly Regex DomainUserRegex = new(@"\b[a-z0-9._-]+\\[a-z0-9._-]+\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only names with these three prefixes are recognised. The match is uppercased before it
        /// is stored.
        /// </summary>
        private static readonly Regex ComputerNameRegex = new(@"\b(?:wsamzn|ip|ec2amaz)-[a-z0-9-]+\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Tokens may contain dots, backslashes, @ and hyphens, so e-mails and domain logins stay
        /// whole. An apostrophe splits a token: "corp\jsmith's" gives "corp\jsmith" and "s".
        /// </summary>
        private static readonly Regex WordRegex = new(@"[a-z0-9][a-z0-9._\\@-]*", RegexOptions.IgnoreCase);
        /// <summary>
        /// Whole-word match, so "totally" does not trigger "total".
        /// </summary>
        private static readonly Regex EstateRegex = new(@"\b(how many|number of|count of|count the|total)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Estate metrics in the order they are tried: the first whose words the question holds
        /// wins, e.g. "how many workspaces are unhealthy" gives "unhealthy".
        /// </summary>
        private static readonly (string Metric, string[] Words, string Phrase)[] EstateMetrics =
        {
            ("anomalies", new[] { "anomal", "alert" }, "with an open anomaly alert"),
            ("unhealthy", new[] { "unhealthy" }, "unhealthy"),
            ("stopped", new[] { "stopped", "switched off", "turned off" }, "stopped"),
            ("available", new[] { "available", "running" }, "available"),
            ("connected", new[] { "connected", "in use", "logged in", "online" }, "with a user connected"),
            ("unused", new[] { "unused", "not used", "never used", "idle" }, $"not connected to in the last {UnusedDays} days"),
            ("orphaned", new[] { "orphan" }, "orphaned"),
            ("always_on", new[] { "always on", "always-on", "alwayson" }, "in AlwaysOn mode"),
            ("auto_stop", new[] { "auto stop", "autostop", "auto-stop" }, "in AutoStop mode"),
            ("total", new[] { "workspace" }, "in total")
        };

        /// <summary>
        /// Tried in order against the lowercased question as plain substrings, and the first list
        /// with a hit wins, so "cpu and memory" gives "cpu".
        /// </summary>
        private static readonly (string Metric, string[] Words)[] WorkspaceMetrics =
        {
            ("cpu", new[] { "cpu", "processor" }),
            ("memory", new[] { "memory", "ram" }),
            ("disk", new[] { "disk", "space", "storage", "drive" }),
            ("network", new[] { "network", "bandwidth" }),
            ("latency", new[] { "latency", "lag", "laggy", "round trip" }),
            ("startup", new[] { "startup", "start up", "boot", "logon", "login time" })
        };

        /// <summary>
        /// Each public method creates and disposes its own context from this factory, so no context
        /// outlives a call.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;

        public WorkspaceHealthSummaryService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;
        }

        /// <summary>
        /// WorkSpaces the question names: by WorkSpaces id, computer name, e-mail, login (with or
        /// without the domain) or a given name followed by a surname. At most 20, one per
        /// WorkSpaces id.
        /// </summary>
        public async Task<List<WorkspaceCandidateDto>> ResolveCandidatesAsync(string questionText)
        {
            // Blank input returns an empty list without touching the database.
            if (string.IsNullOrWhiteSpace(questionText))
                return new List<WorkspaceCandidateDto>();

            // Any failure is logged and returns an empty list, the same result as no match.
            try
            {
                var words = WordRegex.Matches(questionText).Select(m => m.Value.Trim('.', '-').ToLower()).Where(w => w.Length > 1).Distinct().ToList();
                // Strips everything up to the last backslash, so "corp\jsmith" also tries
                // "jsmith". Words without a backslash pass unchanged.
                var logins = words.Select(w => w.Contains('\\') ? w[(w.LastIndexOf('\\') + 1)..] : w).Distinct().ToList();
                // Adjacent word pairs are compared with "given surname". They are built from the
                // deduplicated list, so they follow the first occurrence of each word: "Jane
                // Smith" gives "jane smith".
                var pairs = words.Zip(words.Skip(1), (g, s) => g + " " + s).ToList();

                using var db = _contextFactory.CreateDbContext();
                // The in-memory lists become IN lists in the query. Rows are ordered by computer
                // name so the 40-row cut and the later dedup are stable.
                var matches = await db.DirectoryWorkspaces.AsNoTracking()
                    .Where(w => words.Contains(w.WorkSpId.ToLower()) ||
                                words.Contains(w.ComputerName.ToLower()) ||
                                words.Contains(w.Email.ToLower()) ||
                                words.Contains(w.Username.ToLower()) ||
                                logins.Contains(w.Username.ToLower()) ||
                                pairs.Contains((w.GivenName + " " + w.Surname).ToLower()))
                    .OrderBy(w => w.ComputerName)
                    .Take(MaxCandidates * 2)
                    .Select(w => new { w.WorkSpId, w.ComputerName, w.Username, w.Email, w.GivenName, w.Surname })
                    .ToListAsync();

                // Rows are grouped by WorkSpaces id, or by computer name when the id is null,
                // keeping the first row (lowest computer name) of each. DisplayName is trimmed, so
                // a null surname gives "Jane" rather than "Jane ".
                return matches
                    .GroupBy(w => w.WorkSpId ?? w.ComputerName)
                    .Select(g => g.First())
                    .Take(MaxCandidates)
                    .Select(w => new WorkspaceCandidateDto
                    {
                        WorkspaceId = w.WorkSpId,
                        ComputerName = w.ComputerName,
                        Username = w.Username,
                        Email = w.Email,
                        DisplayName = (w.GivenName + " " + w.Surname).Trim()
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "WorkspaceHealthSummaryService", nameof(ResolveCandidatesAsync), LoggingSeverity.Error, ex);
                return new List<WorkspaceCandidateDto>();
            }
        }

        /// <summary>
        /// "estate_summary" with the estate metric for counting questions ("how many …", "number
        /// of …") that name no single WorkSpace; otherwise "workspace_health", with the
        /// identifiers the question holds and the metric it asks about (null = overall health).
        /// </summary>
        public Task<QuestionAnalysisResult> AnalyseQuestionAsync(string question, CancellationToken cancellationToken = default)
        {
            // A null question is analysed as empty, but RawQuestion keeps the original null.
            var q = question ?? string.Empty;
            var lower = q.ToLowerInvariant();

            // Each identifier is the first match of its regex. Only the computer name is
            // normalised (uppercased); the rest stay as typed.
            var result = new QuestionAnalysisResult
            {
                RawQuestion = question,
                WorkspaceId = WorkspaceIdRegex.Match(q) is { Success: true } ws ? ws.Value : null,
                Email = EmailRegex.Match(q) is { Success: true } em ? em.Value : null,
                Username = DomainUserRegex.Match(q) is { Success: true } du ? du.Value : null,
                ComputerName = ComputerNameRegex.Match(q) is { Success: true } cn ? cn.Value.ToUpperInvariant() : null
            };

            // Any identifier forces the single-WorkSpace path, so "how many alerts on ws-abc1"
            // gives workspace_health, not an estate count.
            var namesOne = result.WorkspaceId != null || result.Email != null || result.Username != null || result.ComputerName != null;
            if (EstateRegex.IsMatch(lower) && !namesOne)
            {
                // When nothing matches, FirstOrDefault on the tuple array returns a default tuple
                // with a null Metric, which the next lines turn into a note. "How many are there"
                // ends that way.
                var metric = EstateMetrics.FirstOrDefault(m => m.Words.Any(w => lower.Contains(w)));
                result.Intent = "estate_summary";
                result.Metric = metric.Metric;
                result.Notes = metric.Metric == null ? "No estate metric recognised in the question." : null;
                return Task.FromResult(result);
            }

            result.Intent = "workspace_health";
            // Same default-tuple behaviour: no keyword gives a null Metric, meaning overall
            // health.
            result.Metric = WorkspaceMetrics.FirstOrDefault(m => m.Words.Any(w => lower.Contains(w))).Metric;
            result.Notes = namesOne ? null : "The question names no WorkSpace; candidates are resolved from its words.";
            return Task.FromResult(result);
        }

        /// <summary>
        /// Counts the WorkSpaces the analysed metric describes; an unknown or missing metric gives
        /// an Error and no Value.
        /// </summary>
        public async Task<EstateSummaryResult> BuildEstateSummaryAsync(QuestionAnalysisResult analysis)
        {
            // A null analysis is tolerated and falls through to the unknown-metric branch. The
            // timestamp records when the count was taken.
            var result = new EstateSummaryResult { Metric = analysis?.Metric, TimestampUtc = DateTime.UtcNow };
            try
            {
                using var db = _contextFactory.CreateDbContext();
                var ws = db.DirectoryWorkspaces.AsNoTracking();
                // The cutoff uses the server's local clock, not UTC.
                var unusedSince = DateTime.Now.AddDays(-UnusedDays);

                // Each known metric runs one COUNT query. "unused" also counts WorkSpaces that
                // never connected. "anomalies" counts distinct instances with open alerts, so
                // three open alerts on one machine count once. An unknown or null metric gives
                // null.
                result.Value = analysis?.Metric switch
                {
                    "total" => await ws.CountAsync(),
                    "available" => await ws.CountAsync(w => w.State == "AVAILABLE"),
                    "stopped" => await ws.CountAsync(w => w.State == "STOPPED"),
                    "unhealthy" => await ws.CountAsync(w => w.State == "UNHEALTHY"),
                    "connected" => await ws.CountAsync(w => w.ConnectionState == "CONNECTED"),
                    "unused" => await ws.CountAsync(w => w.LastConnect == null || w.LastConnect < unusedSince),
                    "orphaned" => await ws.CountAsync(w => w.Orphaned),
                    "always_on" => await ws.CountAsync(w => w.RunningMode == "ALWAYS_ON"),
                    "auto_stop" => await ws.CountAsync(w => w.RunningMode == "AUTO_STOP"),
                    "anomalies" => await db.AnomalyAlerts.AsNoTracking()
                        .Where(a => a.Status == AnomalyAlertStatus.Open).Select(a => a.InstanceId).Distinct().CountAsync(),
                    _ => null
                };

                if (result.Value == null)
                    result.Error = "I can't count that yet. Try asking how many WorkSpaces are available, stopped, unhealthy, connected, unused, orphaned, AlwaysOn, AutoStop or have open anomalies.";
            }
            catch (Exception ex)
            {
                // A read failure leaves Value null and replaces the message with a generic one;
                // the detail goes only to the log.
                result.Error = "The estate figures could not be read.";
                _loggingService.CreateErrorLog(ex.Message, "WorkspaceHealthSummaryService", nameof(BuildEstateSummaryAsync), LoggingSeverity.Error, ex);
            }
            return result;
        }

        public Task<string> BuildEstateSummaryAnswerAsync(EstateSummaryResult summary, string question)
        {
            // A null summary, any Error or a null Value returns the stored error text, or a
            // fallback sentence when there is none.
            if (summary == null || !string.IsNullOrWhiteSpace(summary.Error) || summary.Value == null)
                return Task.FromResult(summary?.Error ?? "I couldn't work out an estate figure for that question.");

            // Falls back to the raw metric name if it has no entry in EstateMetrics, since the
            // default tuple's Phrase is null.
            var phrase = EstateMetrics.FirstOrDefault(m => m.Metric == summary.Metric).Phrase ?? summary.Metric;
            // Singular wording only for exactly one: "There is 1 WorkSpace stopped", otherwise
            // "There are 12 WorkSpaces stopped".
            var noun = summary.Value == 1 ? "WorkSpace" : "WorkSpaces";
            var verb = summary.Value == 1 ? "is" : "are";
            // The "u" format prints the UTC timestamp with a trailing Z.
            return Task.FromResult(summary.Metric == "total"
                ? $"There {verb} {summary.Value} {noun} in total (as of {summary.TimestampUtc:u})."
                : $"There {verb} {summary.Value} {noun} {phrase} (as of {summary.TimestampUtc:u}).");
        }

        /// <summary>
        /// The WorkSpace's figures for the window. Null when neither a WorkSpace nor any sample has
        /// the computer name. The free space is the latest sample's; network is in KB per sample.
        /// </summary>
        public async Task<WorkspaceHealthSummary> BuildSummaryAsync(string computerName, DateTime windowStartUtc, DateTime windowEndUtc)
        {
            // Blank names return null without querying.
            if (string.IsNullOrWhiteSpace(computerName))
                return null;

            try
            {
                computerName = computerName.Trim();
                // Stats and process rows carry server-local times, so the UTC window is converted
                // before those two queries.
                var fromLocal = ToLocal(windowStartUtc);
                var toLocal = ToLocal(windowEndUtc);

                using var db = _contextFactory.CreateDbContext();
                // The directory row may be missing while samples still exist under that name; both
                // cases are handled below.
                var ws = await db.DirectoryWorkspaces.AsNoTracking().FirstOrDefaultAsync(w => w.ComputerName == computerName);

                // Both window ends are inclusive. Ascending order makes the last element the
                // newest sample.
                var stats = await db.Stats.AsNoTracking()
                    .Where(s => s.ComputeTypeName == computerName && s.Updatetime >= fromLocal && s.Updatetime <= toLocal)
                    .OrderBy(s => s.Updatetime)
                    .ToListAsync();

                // Null is returned only when neither a directory row nor any sample is found.
                if (ws == null && stats.Count == 0)
                    return null;

                var summary = new WorkspaceHealthSummary
                {
                    ComputerName = ws?.ComputerName ?? computerName,
                    Username = ws?.Username ?? stats.LastOrDefault()?.Username,
                    DirectoryId = ws?.DirectoryId,
                    Region = ws?.Region,
                    WindowStartUtc = windowStartUtc,
                    WindowEndUtc = windowEndUtc
                };

                // Guard needed because Average throws on an empty list. Without samples, all CPU,
                // memory, disk and network figures stay null.
                if (stats.Count > 0)
                {
                    var cpu = stats.Select(s => (double)s.ProcessorInUse).ToList();
                    var mem = stats.Select(s => (double)s.MemoryInUse).ToList();
                    // Percent of virtual memory in use; samples with zero total are skipped to
                    // avoid dividing by zero. Total 16 with 4 available gives 75%.
                    var swap = stats.Where(s => s.VirtualMemory > 0)
                        .Select(s => (s.VirtualMemory - s.AvailableVirtualMemory) * 100d / s.VirtualMemory).ToList();
                    var last = stats[^1];

                    summary.CpuAvgPct = Math.Round(cpu.Average(), 1);
                    summary.CpuP95Pct = Math.Round(StatsHelpers.Quantile(cpu, 0.95), 1);
                    summary.MemoryAvgPct = Math.Round(mem.Average(), 1);
                    summary.MemoryP95Pct = Math.Round(StatsHelpers.Quantile(mem, 0.95), 1);
                    summary.SwapP95Pct = swap.Count > 0 ? Math.Round(StatsHelpers.Quantile(swap, 0.95), 1) : null;
                    // Free space is taken only when the disk reports a non-zero total; otherwise
                    // it stays null and Assess ignores it.
                    summary.RootFreeGb = last.RootTotal > 0 ? Math.Round(last.RootAvailable / BytesPerGb, 1) : null;
                    summary.UserFreeGb = last.UserTotal > 0 ? Math.Round(last.UserAvailable / BytesPerGb, 1) : null;
                    // Bytes per sample divided by 1024, so 2,097,152 received bytes gives 2048 KB.
                    summary.NetworkInKbP95 = Math.Round(StatsHelpers.Quantile(stats.Select(s => s.NetworkReceived / 1024d).ToList(), 0.95), 1);
                    summary.NetworkOutKbP95 = Math.Round(StatsHelpers.Quantile(stats.Select(s => s.NetworkSent / 1024d).ToList(), 0.95), 1);
                }

                var workSpId = ws?.WorkSpId;
                // Matched by instance id equal to the computer name, or by WorkSpaces id when the
                // directory row has one; the null check keeps a missing id from matching rows.
                var latency = await db.WorkspaceLatencys.AsNoTracking()
                    .Where(l => (l.InstanceId == computerName || (workSpId != null && l.WorkspaceId == workSpId)) &&
                                l.TimestampUtc >= windowStartUtc && l.TimestampUtc <= windowEndUtc)
                    .Select(l => l.AverageLatencyMs)
                    .ToListAsync();
                if (latency.Count > 0)
                {
                    summary.LatencyMs = Math.Round(latency.Average(), 1);
                    summary.LatencyMsP95 = Math.Round(StatsHelpers.Quantile(latency, 0.95), 1);
                }

                // Startup totals are in milliseconds, so an average of 45,300 ms gives 45.3
                // seconds.
                var startups = await db.WorkspaceStartupMetrics.AsNoTracking()
                    .Where(s => s.ComputeTypeName == computerName && s.BaselineUtc >= windowStartUtc && s.BaselineUtc <= windowEndUtc)
                    .Select(s => s.TotalMs)
                    .ToListAsync();
                if (startups.Count > 0)
                    summary.AverageStartupSeconds = Math.Round(startups.Average() / 1000d, 1);

                // Grouping and averaging run in the database, one row per process name over the
                // window.
                var processes = await db.WorkspaceProcesses.AsNoTracking()
                    .Where(p => p.ComputeTypeName == computerName && p.CreatedDate >= fromLocal && p.CreatedDate <= toLocal)
                    .GroupBy(p => p.ProcessName)
                    .Select(g => new
                    {
                        ProcessName = g.Key,
                        AvgCpu = g.Average(p => (double)p.ProcessorUsage),
                        AvgMem = g.Average(p => (double)p.MemoryUsage),
                        PeakMem = g.Max(p => p.MemoryUsage),
                        AvgCount = g.Average(p => (double)p.ProcessCount)
                    })
                    .ToListAsync();
                // Ranked by average memory, then average CPU, keeping the top five; memory bytes
                // are converted to MB.
                summary.TopProcesses = processes
                    .OrderByDescending(p => p.AvgMem).ThenByDescending(p => p.AvgCpu)
                    .Take(5)
                    .Select(p => new TopProcessSample
                    {
                        ProcessName = p.ProcessName,
                        AvgCpuPct = Math.Round(p.AvgCpu, 1),
                        AvgMemoryMb = Math.Round(p.AvgMem / BytesPerMb, 1),
                        PeakMemoryMb = Math.Round(p.PeakMem / BytesPerMb, 1),
                        AvgProcessCount = Math.Round(p.AvgCount, 1)
                    })
                    .ToList();

                // Newest first. Severity becomes a name here, and Assess matches on the names
                // "Warning" and "Critical".
                summary.Anomalies = (await db.AnomalyAlerts.AsNoTracking()
                        .Where(a => a.InstanceId == computerName && a.DetectedUtc >= windowStartUtc && a.DetectedUtc <= windowEndUtc)
                        .OrderByDescending(a => a.DetectedUtc)
                        .ToListAsync())
                    .Select(a => new AnomalyAlertSummary
                    {
                        Id = a.Id,
                        DetectedUtc = a.DetectedUtc,
                        Metric = a.Metric,
                        Severity = AnomalyMetricProfile.SeverityName(a.Severity),
                        Observed = a.Observed,
                        BaselineCenter = a.BaselineCenter,
                        Score = a.Score,
                        EvidenceJson = a.EvidenceJson
                    })
                    .ToList();

                // Runs last because it reads every figure set above.
                Assess(summary);
                return summary;
            }
            catch (Exception ex)
            {
                // A failure returns null, the same as an unknown computer name.
                _loggingService.CreateErrorLog(ex.Message, "WorkspaceHealthSummaryService", nameof(BuildSummaryAsync), LoggingSeverity.Error, ex);
                return null;
            }
        }

        /// <summary>
        /// Sets HasPerformanceIssue when any figure is past its limit or an anomaly of warning
        /// severity or above was raised in the window, and writes one sentence per finding.
        /// </summary>
        private static void Assess(WorkspaceHealthSummary s)
        {
            // Comparisons on nullable doubles are false when the value is null, so a missing
            // figure never produces a finding.
            var findings = new List<string>();
            // A 95th percentile of 92.4% meets the 90% limit and adds a finding.
            if (s.CpuP95Pct >= HighCpuPct)
                findings.Add($"CPU was saturated (95th percentile {s.CpuP95Pct:0.#}%, average {s.CpuAvgPct:0.#}%).");
            if (s.MemoryP95Pct >= HighMemoryPct)
                findings.Add($"Memory was under pressure (95th percentile {s.MemoryP95Pct:0.#}%, average {s.MemoryAvgPct:0.#}%).");
            if (s.RootFreeGb < LowDiskGb)
                findings.Add($"The root disk is nearly full ({s.RootFreeGb:0.#} GB free).");
            if (s.UserFreeGb < LowDiskGb)
                findings.Add($"The user disk is nearly full ({s.UserFreeGb:0.#} GB free).");
            if (s.LatencyMsP95 >= HighLatencyMs)
                findings.Add($"Network latency was high (95th percentile {s.LatencyMsP95:0} ms).");

            // Counts only alerts whose severity name is "Warning" or "Critical"; the sentence
            // lists each metric name once.
            var serious = s.Anomalies.Where(a => a.Severity is "Warning" or "Critical").ToList();
            if (serious.Count > 0)
                findings.Add($"{serious.Count} anomal{(serious.Count == 1 ? "y" : "ies")} of warning severity or above were raised ({string.Join(", ", serious.Select(a => a.Metric).Distinct())}).");

            s.HasPerformanceIssue = findings.Count > 0;

            // Startup figures alone don't count as samples here. HasPerformanceIssue has already
            // been set, so this only changes the text.
            if (s.CpuAvgPct == null && s.LatencyMs == null && s.Anomalies.Count == 0)
            {
                s.OverallAssessment = $"No performance samples were received from {s.ComputerName} in this window.";
                return;
            }

            // Findings are joined into one paragraph. Without findings, the CPU and memory
            // averages are quoted when samples exist.
            s.OverallAssessment = findings.Count > 0
                ? string.Join(" ", findings)
                : s.CpuAvgPct == null
                    ? "No problems were found in the figures available for this window."
                    : $"CPU averaged {s.CpuAvgPct:0.#}% and memory {s.MemoryAvgPct:0.#}%, within normal limits.";
        }

        /// <summary>
        /// The input is marked UTC first so ToLocalTime always converts, even when its Kind is
        /// Local. The result is marked Unspecified, so 10:00 UTC on a UTC+1 server becomes a plain
        /// 11:00.
        /// </summary>
        private static DateTime ToLocal(DateTime utc) =>
            DateTime.SpecifyKind(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified);
    }
}
