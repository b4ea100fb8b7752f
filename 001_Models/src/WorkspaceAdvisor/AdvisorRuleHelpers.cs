/*
 * Shared steps for the advisor rules: find a usable series, package its statistics as evidence,
 * and turn how often a series breaches into a severity.
 */
namespace Models.WorkspaceAdvisor
{
public static class AdvisorRuleHelpers
{
    public static bool TryGet(
        this IReadOnlyDictionary<string, MetricSeries> metrics,
        string metricName,
        out MetricSeries series)
    {
        // False when the name is absent or the series has no points; on a missing name series is
        // left null despite its non-nullable type, so use it only after a true result.
        return metrics.TryGetValue(metricName, out series!) && series.HasData;
    }

    public static MetricEvidence BuildEvidence(
        MetricSeries series,
        double threshold,
        Func<double, bool> breachPredicate)
    {
        return new MetricEvidence
        {
            MetricName = series.MetricName,
            Average = series.Average,
            Maximum = series.Maximum,
            SampleCount = series.Points.Count,
            BreachingSampleCount = series.CountWhere(breachPredicate),
            Threshold = threshold,
            Unit = series.Unit
        };
    }

    public static AdvisorSeverity SeverityFromSustainedBreach(
        MetricSeries series,
        double highThreshold,
        double criticalThreshold,
        double sustainedBreachPercentage)
    {
        // Checked from most to least severe: with 100 samples and a sustained share of 20, 25
        // samples at or above critical give Critical; 10 there but 25 at or above high give High.
        // An empty series has a null Maximum and ends at Low.
        var criticalBreachPercentage = series.PercentageWhere(x => x >= criticalThreshold);
        if (criticalBreachPercentage >= sustainedBreachPercentage)
        {
            return AdvisorSeverity.Critical;
        }

        var highBreachPercentage = series.PercentageWhere(x => x >= highThreshold);
        if (highBreachPercentage >= sustainedBreachPercentage)
        {
            return AdvisorSeverity.High;
        }

        // Breaching the high threshold at all is enough to flag the issue, but only
        // as Medium unless the spike is sustained. A single short spike should not be
        // presented with the same urgency as a sustained breach.
        if (series.Maximum >= highThreshold)
        {
            return AdvisorSeverity.Medium;
        }

        return AdvisorSeverity.Low;
    }

    public static bool HasMeaningfulBreach(
        MetricSeries series,
        double highThreshold,
        double sustainedBreachPercentage)
    {
        // True if any sample reaches highThreshold; an empty series has a null Maximum and a
        // percentage of 0, so it passes only when sustainedBreachPercentage is 0 or less.
        return series.Maximum >= highThreshold ||
               series.PercentageWhere(x => x >= highThreshold) >= sustainedBreachPercentage;
    }
}
}
