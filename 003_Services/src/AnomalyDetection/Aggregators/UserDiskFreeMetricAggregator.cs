using Models.Context;

namespace Services.AnomalyDetection.Aggregators;

/// <summary>
/// Summarizes user-disk free space per instance and marks each row with extra JSON naming the user
/// drive. The delta subtracts the previous window's minimum free gigabytes from this window's
/// minimum, so a drop in free space shows up as a negative value.
/// </summary>
public sealed class UserDiskFreeMetricAggregator : IMetricAggregator
{
    public string MetricName => "user_free_gb";

    public async Task AggregateAsync(WsmContext db, MetricAggregationContext ctx, CancellationToken cancellationToken = default)
    {
        foreach (var g in ctx.Stats.Where(x => !string.IsNullOrWhiteSpace(x.InstanceId)).GroupBy(x => x.InstanceId))
        {
            var values = g.Select(x => x.UserFreeGb).ToList();
            if (values.Count == 0)
                continue;

            // This is the window's minimum reading, not its most recent one.
            var latest = (decimal)values.Min();
            ctx.PreviousAggregates.TryGetValue((g.Key, MetricName), out var prev);
            // The delta stays null unless a snapshot exists with a non-null Min. For example, 30.0
            // now against 28.0 earlier gives +2.0.
            decimal? delta = prev?.Min != null ? latest - prev.Min.Value : null;

            await db.UpsertMetricAggregateAsync(g.Key, ctx.WindowStartUtc, MetricName, values, "GB", delta,
                new { Drive = "UserDisk" }, cancellationToken);
        }
    }
}
