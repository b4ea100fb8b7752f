using Models.Context;
using Utilities;

namespace Services.AnomalyDetection.Aggregators;

/// <summary>
/// Summarizes startup durations in milliseconds. It groups by compute type name rather than by
/// instance, so each row's instance id column holds the compute type name. It returns early when
/// there are no startup metrics. Entries with a blank type name are skipped, and each group is
/// upserted with a median-based delta.
/// </summary>
public sealed class StartupTimeMetricAggregator : IMetricAggregator
{
    public string MetricName => "startuptime";

    public async Task AggregateAsync(WsmContext db, MetricAggregationContext ctx, CancellationToken cancellationToken = default)
    {
        var startupMetrics = ctx.StartupMetrics;
        if (startupMetrics == null || startupMetrics.Count == 0)
            return;

        foreach (var g in startupMetrics
                     .Where(x => !string.IsNullOrWhiteSpace(x.ComputeTypeName))
                     .GroupBy(x => x.ComputeTypeName))
        {
            var values = g.Select(x => x.TotalMs).ToList();
            if (values.Count == 0)
                continue;

            decimal? delta = null;
            // The null-forgiving operator is fine here because the Where filter has already
            // removed blank names. A median of 1350 ms against an earlier 1200 ms gives a delta of
            // 150.
            if (ctx.PreviousAggregates.TryGetValue((g.Key!, MetricName), out var prev) && prev?.P50 != null)
            {
                var nowP50 = (decimal)StatsHelpers.Quantile(values, 0.50);
                delta = nowP50 - prev.P50.Value;
            }

            await db.UpsertMetricAggregateAsync(
                g.Key!,
                ctx.WindowStartUtc,
                MetricName,
                values,
                unit: "ms",
                delta,
                null,
                cancellationToken);
        }
    }
}
