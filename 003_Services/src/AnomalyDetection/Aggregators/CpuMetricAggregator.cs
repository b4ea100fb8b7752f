using Models.Context;
using Utilities;

namespace Services.AnomalyDetection.Aggregators;

/// <summary>
/// Stores CPU use in % for each instance, as RamMetricAggregator does for RAM.
/// </summary>
public sealed class CpuMetricAggregator : IMetricAggregator
{
    public string MetricName => "cpu";

    public async Task AggregateAsync(WsmContext db, MetricAggregationContext ctx, CancellationToken cancellationToken = default)
    {
        foreach (var g in ctx.Stats.Where(x => !string.IsNullOrWhiteSpace(x.InstanceId)).GroupBy(x => x.InstanceId))
        {
            var values = g.Select(x => x.CpuPct).ToList();
            if (values.Count == 0)
                continue;

            // Delta is this window's median CPU percentage minus the previous window's; null when
            // there is no previous P50.
            decimal? delta = null;
            if (ctx.PreviousAggregates.TryGetValue((g.Key, MetricName), out var prev) && prev?.P50 != null)
                delta = (decimal)StatsHelpers.Quantile(values, 0.50) - prev.P50.Value;

            await db.UpsertMetricAggregateAsync(g.Key, ctx.WindowStartUtc, MetricName, values, unit: "%", delta,
                null, cancellationToken);
        }
    }
}
