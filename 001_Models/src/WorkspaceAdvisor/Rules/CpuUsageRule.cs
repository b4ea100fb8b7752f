/*
 * Raises at most one CPU issue, and only when the CPUUsage series breaches the configured high
 * threshold for a meaningful share of its samples. Severity comes from a helper that weighs the
 * sustained breach against the high and critical thresholds. The contributor list passed in is
 * summarised into the technical detail and also attached in full.
 */
namespace Models.WorkspaceAdvisor.Rules;

public sealed class CpuUsageRule : IWorkSpaceAdvisorRule
{
    public IEnumerable<WorkSpaceAdvisorIssue> Evaluate(
        IReadOnlyDictionary<string, MetricSeries> metrics,
        IReadOnlyList<AdvisorContributor> contributors,
        WorkSpaceAdvisorOptions options)
    {
        // A missing series yields no issue rather than failing.
        if (!AdvisorRuleHelpers.TryGet(metrics, "CPUUsage", out var cpu))
        {
            yield break;
        }

        if (!AdvisorRuleHelpers.HasMeaningfulBreach(cpu, options.CpuHighPercent, options.SustainedBreachPercentage))
        {
            yield break;
        }

        var severity = AdvisorRuleHelpers.SeverityFromSustainedBreach(
            cpu,
            options.CpuHighPercent,
            options.CpuCriticalPercent,
            options.SustainedBreachPercentage);

        // Only the first three contributors, in the order given, appear in the text. With two
        // contributors the text reads like "Potential CPU contributors found: A max 91.5%, B max
        // 40%."
        var contributorSummary = contributors.Count == 0
            ? "No processes over the configured CPU contributor threshold were found during the CPU spike window."
            : "Potential CPU contributors found: " + string.Join(
                ", ",
                contributors.Take(3).Select(x => $"{x.Name} max {x.MaxCpuPercent:0.##}%")) + ".";

        // The evidence predicate is inclusive, so a sample exactly at CpuHighPercent counts as
        // breaching. ToList copies the contributors into a new list.
        yield return new WorkSpaceAdvisorIssue
        {
            Category = AdvisorIssueCategory.Cpu,
            Severity = severity,
            Title = "High CPU usage detected",
            Summary = "The WorkSpace has experienced elevated CPU usage during the investigation window.",
            Recommendation = "Review the listed CPU process contributors. If the process activity is expected and sustained, consider moving the WorkSpace to a larger bundle. If unexpected, investigate or stop the high CPU process.",
            TechnicalDetail = $"CPU maximum was {cpu.Maximum:0.##}% and average was {cpu.Average:0.##}%. {contributorSummary}",
            Evidence =
            [
                AdvisorRuleHelpers.BuildEvidence(cpu, options.CpuHighPercent, x => x >= options.CpuHighPercent)
            ],
            Contributors = contributors.ToList()
        };
    }
}
