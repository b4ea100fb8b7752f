/*
 * Raises at most one memory issue, and only when the MemoryUsage series breaches the memory high
 * threshold for a meaningful share of its samples. Severity is graded against the high and
 * critical memory thresholds. The issue carries evidence built from samples at or above the high
 * threshold.
 */
namespace Models.WorkspaceAdvisor.Rules;

public sealed class MemoryUsageRule : IWorkSpaceAdvisorRule
{
    public IEnumerable<WorkSpaceAdvisorIssue> Evaluate(
        IReadOnlyDictionary<string, MetricSeries> metrics,
        IReadOnlyList<AdvisorContributor> contributors,
        WorkSpaceAdvisorOptions options)
    {
        // Without a MemoryUsage series, the rule yields nothing.
        if (!AdvisorRuleHelpers.TryGet(metrics, "MemoryUsage", out var memory))
        {
            yield break;
        }

        // A brief spike above the threshold is not enough; the breach must reach the
        // sustained-breach share set in the options.
        if (!AdvisorRuleHelpers.HasMeaningfulBreach(memory, options.MemoryHighPercent, options.SustainedBreachPercentage))
        {
            yield break;
        }

        // The sustained-breach percentage is the same option the CPU and disk rules use, so
        // changing it affects all of them.
        var severity = AdvisorRuleHelpers.SeverityFromSustainedBreach(
            memory,
            options.MemoryHighPercent,
            options.MemoryCriticalPercent,
            options.SustainedBreachPercentage);

        // The evidence predicate is inclusive, so a sample exactly equal to MemoryHighPercent
        // counts as breaching.
        yield return new WorkSpaceAdvisorIssue
        {
            Category = AdvisorIssueCategory.Memory,
            Severity = severity,
            Title = "High memory usage detected",
            Summary = "The WorkSpace has experienced elevated RAM usage, which can cause slow application response, paging, or session degradation.",
            Recommendation = "Check for memory-heavy applications, browser tab usage, background services, or leaks. If memory pressure is consistent during normal use, consider increasing the WorkSpace bundle size.",
            TechnicalDetail = $"Memory maximum was {memory.Maximum:0.##}% and average was {memory.Average:0.##}%.",
            Evidence =
            [
                AdvisorRuleHelpers.BuildEvidence(memory, options.MemoryHighPercent, x => x >= options.MemoryHighPercent)
            ]
        };
    }
}
