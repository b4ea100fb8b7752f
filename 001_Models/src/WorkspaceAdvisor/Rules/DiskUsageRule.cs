/*
 * Checks the root and user volume disk usage series independently and yields up to two issues, one
 * per volume. Both checks share EvaluateDisk, which differs only by metric name, category, texts
 * and thresholds. Both use the same sustained-breach percentage. Because the method is an
 * iterator, the root volume is evaluated first, and the user volume is checked only if enumeration
 * continues.
 */
namespace Models.WorkspaceAdvisor.Rules;

public sealed class DiskUsageRule : IWorkSpaceAdvisorRule
{
    public IEnumerable<WorkSpaceAdvisorIssue> Evaluate(
        IReadOnlyDictionary<string, MetricSeries> metrics,
        IReadOnlyList<AdvisorContributor> contributors,
        WorkSpaceAdvisorOptions options)
    {
        // The root volume issue, when raised, comes first in the output.
        foreach (var issue in EvaluateDisk(
            metrics,
            metricName: "RootVolumeDiskUsage",
            category: AdvisorIssueCategory.RootVolume,
            title: "Root volume disk usage is high",
            summary: "The WorkSpace root volume is running low on free space. This can affect Windows updates, application installs, temporary files, and overall stability.",
            recommendation: "Clear temporary files, remove unused applications, review Windows update/cache growth, or increase the root volume size.",
            highThreshold: options.RootVolumeHighPercent,
            criticalThreshold: options.RootVolumeCriticalPercent,
            sustainedBreachPercentage: options.SustainedBreachPercentage))
        {
            yield return issue;
        }

        // This runs even when the root volume yielded nothing, because each volume is checked on
        // its own.
        foreach (var issue in EvaluateDisk(
            metrics,
            metricName: "UserVolumeDiskUsage",
            category: AdvisorIssueCategory.UserVolume,
            title: "User volume disk usage is high",
            summary: "The WorkSpace user volume is running low on free space. This can affect user profile data, documents, downloads, and application data.",
            recommendation: "Ask the user to remove unnecessary files, archive large data, redirect storage where appropriate, or increase the user volume size.",
            highThreshold: options.UserVolumeHighPercent,
            criticalThreshold: options.UserVolumeCriticalPercent,
            sustainedBreachPercentage: options.SustainedBreachPercentage))
        {
            yield return issue;
        }
    }

    /// <summary>
    /// Yields nothing when the series is absent or the breach is not meaningful; otherwise it
    /// yields exactly one issue.
    /// </summary>
    private static IEnumerable<WorkSpaceAdvisorIssue> EvaluateDisk(
        IReadOnlyDictionary<string, MetricSeries> metrics,
        string metricName,
        AdvisorIssueCategory category,
        string title,
        string summary,
        string recommendation,
        double highThreshold,
        double criticalThreshold,
        double sustainedBreachPercentage)
    {
        if (!AdvisorRuleHelpers.TryGet(metrics, metricName, out var metric))
        {
            yield break;
        }

        if (!AdvisorRuleHelpers.HasMeaningfulBreach(metric, highThreshold, sustainedBreachPercentage))
        {
            yield break;
        }

        // Severity is graded between the volume's own high and critical thresholds, using the
        // sustained-breach share that all rules share.
        var severity = AdvisorRuleHelpers.SeverityFromSustainedBreach(
            metric,
            highThreshold,
            criticalThreshold,
            sustainedBreachPercentage);

        // The technical detail embeds the metric name verbatim and formats values to at most two
        // decimals, so a maximum of 93.456 prints as 93.46%. Unlike the CPU issue, no contributors
        // are set here.
        yield return new WorkSpaceAdvisorIssue
        {
            Category = category,
            Severity = severity,
            Title = title,
            Summary = summary,
            Recommendation = recommendation,
            TechnicalDetail = $"{metricName} maximum was {metric.Maximum:0.##}% and average was {metric.Average:0.##}%.",
            Evidence =
            [
                AdvisorRuleHelpers.BuildEvidence(metric, highThreshold, x => x >= highThreshold)
            ]
        };
    }
}
