/*
 * Summarizes received-network readings per instance for the window. Samples with a blank instance
 * id are dropped, the rest are grouped by id, and each group is upserted as megabytes with no
 * delta and no extra data.
 */
using Models.Context;

namespace Services.AnomalyDetection.Aggregators;

public sealed class NetRecvMetricAggregator : IMetricAggregator
{
    public string MetricName => "net_recv_mb";

    public async Task AggregateAsync(WsmContext db, MetricAggregationContext ctx, CancellationToken cancellationToken = default)
    {
        foreach (var g in ctx.Stats.Where(x => !string.IsNullOrWhiteSpace(x.InstanceId)).GroupBy(x => x.InstanceId))
        {
            var values = g.Select(x => x.NetRecvMb).ToList();
            // GroupBy never yields an empty group, so this guard does not skip anything in
            // practice.
            if (values.Count == 0)
                continue;

            await db.UpsertMetricAggregateAsync(g.Key, ctx.WindowStartUtc, MetricName, values, unit: "MB", delta: null,
                extra: null, cancellationToken);
        }
    }
}
