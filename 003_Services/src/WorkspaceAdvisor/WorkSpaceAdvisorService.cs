/*
 * Investigates a workspace's recent performance. It fetches metrics for the request, looks up the
 * workspace to get its computer name, and gathers CPU contributors only when CPU breaches are
 * significant. It then runs every registered rule and sorts the resulting issues into a report
 * covering the lookback period up to now. For CPU and memory issues it builds spike windows and
 * requests process evidence for that computer. The returned result carries the rule-based report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Models.WorkspaceAdvisor;
using Models.WorkspaceAdvisor.Llm;
using Services.AmazonWsm;
using Services.Interfaces;

namespace Services.WorkspaceAdvisor;

public sealed class WorkSpaceAdvisorService : IWorkSpaceAdvisorService
{
    private readonly IAmazonCloudWatchService _metricProvider;
    private readonly IEnumerable<IWorkSpaceAdvisorRule> _rules;
    private readonly WorkSpaceAdvisorOptions _options;
    private readonly IMetricSpikeWindowService _spikeWindowService;
    private readonly IWorkspacesService _workspacesService;

    public WorkSpaceAdvisorService(
        IAmazonCloudWatchService metricProvider,
        IEnumerable<IWorkSpaceAdvisorRule> rules,
        IMetricSpikeWindowService spikeWindowService,
        IWorkspacesService workspacesService,
        IOptions<WorkSpaceAdvisorOptions> options)
    {
        _metricProvider = metricProvider;
        _rules = rules;
        _options = options.Value;
        _spikeWindowService = spikeWindowService;
        _workspacesService = workspacesService;
    }

    public async Task<WorkSpaceAdvisorResult> InvestigateAsync(
        WorkSpaceAdvisorRequest request, string account, string region, CancellationToken cancellationToken = default)
    {
        // The start and end times are used for the report's span; the metric call receives the
        // request itself.
        var end = DateTimeOffset.UtcNow;
        var start = end.Subtract(request.LookbackPeriod);

        var metrics = await _metricProvider.GetMetricsAsync(request, account, region, cancellationToken);
        var workspace = _workspacesService.GetWorkspaceByWorkSpId(request.WorkspaceId);
        var cpuContributors = await GetCpuContributorsIfNeededAsync(metrics, workspace.ComputerName, cancellationToken);
        // Each rule may yield zero or more issues. The list is ordered most severe first, and
        // equal severities are ordered by category.
        var issues = _rules
            .SelectMany(rule => rule.Evaluate(metrics, cpuContributors, _options))
            .OrderByDescending(x => x.Severity)
            .ThenBy(x => x.Category)
            .ToList();

        var ruleBasedReport = new WorkSpaceAdvisorReport
        {
            WorkspaceId = request.WorkspaceId,
            StartTimeUtc = start,
            EndTimeUtc = end,
            Issues = issues
        };
        
        var spikeWindows = BuildProcessSpikeWindows(metrics, issues);
        var processEvidence = await _workspacesService.GetProcessEvidenceAsync(workspace.ComputerName, spikeWindows, cancellationToken);
        
        var finalReport = new WorkSpaceAdvisorResult
        {
            RuleBasedReport  = ruleBasedReport,
        };

        return finalReport;
    }

    /// <summary>
    /// Returns an empty list in three cases: there is no CPUUsage series, HasMeaningfulBreach
    /// judges the breach not sustained under the options, or no point reaches CpuHighPercent.
    /// Otherwise it queries contributors over the breach span padded by 10 minutes on each side.
    /// </summary>
    private async Task<IReadOnlyList<AdvisorContributor>> GetCpuContributorsIfNeededAsync(IReadOnlyDictionary<string, MetricSeries> metrics, string computerName,
        CancellationToken cancellationToken)
    {
        if (!AdvisorRuleHelpers.TryGet(metrics, "CPUUsage", out var cpu))
            return Array.Empty<AdvisorContributor>();

        if (!AdvisorRuleHelpers.HasMeaningfulBreach(
                cpu,
                _options.CpuHighPercent,
                _options.SustainedBreachPercentage))
        {
            return Array.Empty<AdvisorContributor>();
        }

        var breachPoints = cpu.Points
            .Where(x => x.Value >= _options.CpuHighPercent)
            .OrderBy(x => x.TimestampUtc)
            .ToList();

        if (breachPoints.Count == 0)
            return Array.Empty<AdvisorContributor>();

        // For example, breaches at 10:05 and 10:40 UTC give a query window of 09:55 to 10:50 UTC.
        var firstBreachUtc = breachPoints.Min(x => x.TimestampUtc).AddMinutes(-10);
        var lastBreachUtc = breachPoints.Max(x => x.TimestampUtc).AddMinutes(10);

        // The times are converted to the server's local zone, and .DateTime then drops the offset.
        // The contributor query therefore receives local wall-clock times.
        var startTime = TimeZoneInfo.ConvertTime(firstBreachUtc, TimeZoneInfo.Local );
        var endTime = TimeZoneInfo.ConvertTime(lastBreachUtc, TimeZoneInfo.Local);

        return await _workspacesService.GetCpuContributorsAsync(computerName, startTime.DateTime, endTime.DateTime,
            _options.CpuContributorThresholdPercent, cancellationToken);
    }
    
    /// <summary>
    /// A window list is built for a category only when some rule reported an issue of that category
    /// and its series exists. CPU uses CpuHighPercent and memory uses MemoryHighPercent, and both
    /// use a 15-minute merge gap with a 10-minute buffer.
    /// </summary>
    private IReadOnlyList<MetricSpikeWindow> BuildProcessSpikeWindows(
        IReadOnlyDictionary<string, MetricSeries> metrics,
        IReadOnlyList<WorkSpaceAdvisorIssue> issues)
    {
        var windows = new List<MetricSpikeWindow>();

        var hasCpuIssue = issues.Any(x => x.Category == AdvisorIssueCategory.CpuLoad);
        var hasMemoryIssue = issues.Any(x => x.Category == AdvisorIssueCategory.MemoryPressure);

        if (hasCpuIssue && AdvisorRuleHelpers.TryGet(metrics, "CPUUsage", out var cpu))
        {
            windows.AddRange(_spikeWindowService.FindSpikeWindows(
                series: cpu,
                category: AdvisorIssueCategory.CpuLoad,
                threshold: _options.CpuHighPercent,
                mergeGap: TimeSpan.FromMinutes(15),
                buffer: TimeSpan.FromMinutes(10)));
        }

        if (hasMemoryIssue && AdvisorRuleHelpers.TryGet(metrics, "MemoryUsage", out var memory))
        {
            windows.AddRange(_spikeWindowService.FindSpikeWindows(
                series: memory,
                category: AdvisorIssueCategory.MemoryPressure,
                threshold: _options.MemoryHighPercent,
                mergeGap: TimeSpan.FromMinutes(15),
                buffer: TimeSpan.FromMinutes(10)));
        }

        return windows;
    }
}
