/*
 * Summarizes RAM usage percentages per instance and records how the median moved since the
 * previous window. Samples are grouped by non-blank instance id, and each group's values are
 * upserted with unit "%". The delta compares this window's median against the earlier snapshot
 * stored under the same instance and metric name.
 */
using Models.Context;
using Utilities;

namespace Services.AnomalyDetection.Aggregators;

public sealed class RamMetricAggregator : IMetricAggregator
{
    public string MetricName => "ram";

    public async Task AggregateAsync(WsmContext db, MetricAggregationContext ctx, CancellationToken cancellationToken = default)
    {
        foreach (var g in ctx.Stats.Where(x => !string.IsNullOrWhiteSpace(x.InstanceId)).GroupBy(x => x.InstanceId))
        {
            var values = g.Select(x => x.RamPct).ToList();
            if (values.Count == 0)
                continue;

            decimal? delta = null;
            // A missing key, a null snapshot or a null P50 leaves delta null. For example, an
            // earlier median of 40.0 and a current median of 55.5 give a delta of 15.5.
            if (ctx.PreviousAggregates.TryGetValue((g.Key, MetricName), out var prev) && prev?.P50 != null)
            {
                var nowP50 = (decimal)StatsHelpers.Quantile(values, 0.50);
                delta = nowP50 - prev.P50.Value;
            }

            await db.UpsertMetricAggregateAsync(g.Key, ctx.WindowStartUtc, MetricName, values, unit: "%", delta,
                null, cancellationToken);
        }
    }
}
