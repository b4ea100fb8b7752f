using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Newtonsoft.Json;
using Utilities;

namespace Services.AnomalyDetection.Aggregators;

/// <summary>
/// Writes (upsert) rows into <see cref="AnomalyMetricAggregated" /> for a given instance and metric.
/// Call <see cref="WsmContext.SaveChangesAsync" /> from the aggregator when your unit-of-work completes
/// (no mid-flight saves).
/// </summary>
public static class MetricAggregationExtensions
{
    /// <summary>
    /// Adds or updates an aggregate row for the pipeline window start. Pass the same <paramref name="ctx" />
    /// instance through
    /// all <see cref="IMetricAggregator" /> implementations and save once when finished.
    /// </summary>
    public static async Task UpsertMetricAggregateAsync(
        this WsmContext ctx,
        string instanceId,
        DateTime windowStartUtc,
        string metricName,
        IList<double> values,
        string? unit,
        decimal? delta,
        object? extra,
        CancellationToken cancellationToken = default)
    {
        // Null or empty input writes nothing, so an existing row for this window keeps its old
        // figures.
        if (values == null || values.Count == 0)
            return;

        // Trimming and lowercasing before the lookup makes "RAM " and "ram" update the same row.
        instanceId = instanceId?.Trim();
        metricName = metricName?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(instanceId) || string.IsNullOrWhiteSpace(metricName))
            return;

        // Nothing is written when every value is NaN or infinite.
        var valid = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
        if (valid.Count == 0)
            return;

        var p50 = Percentile(valid, 0.50);
        var p90 = Percentile(valid, 0.90);
        var p95 = Percentile(valid, 0.95);
        var p99 = Percentile(valid, 0.99);
        var min = valid.Min();
        var max = valid.Max();
        var sum = valid.Sum();
        var count = valid.Count;

        // This query reads the database, not rows added but not yet saved in this context, so
        // upsert each key at most once before each save.
        var existing = await ctx.AnomalyMetricAggregates
            .FirstOrDefaultAsync(
                m => m.InstanceId == instanceId &&
                     m.WindowStartUtc == windowStartUtc &&
                     m.MetricName == metricName,
                cancellationToken);

        if (existing == null)
        {
            // CreatedUtc is set only on insert, so it keeps the time the row was first created.
            existing = new AnomalyMetricAggregated
            {
                InstanceId = instanceId,
                WindowStartUtc = windowStartUtc,
                MetricName = metricName,
                CreatedUtc = DateTime.UtcNow
            };
            ctx.AnomalyMetricAggregates.Add(existing);
        }

        // Every figure is overwritten, so rerunning a window replaces its row rather than merging
        // with it.
        existing.Min = (decimal)min;
        existing.Max = (decimal)max;
        existing.P50 = (decimal)p50;
        existing.P90 = (decimal)p90;
        existing.P95 = (decimal)p95;
        existing.P99 = (decimal)p99;
        existing.Sum = (decimal?)sum;
        existing.SampleCount = count;
        existing.Delta = delta;
        existing.Unit = unit;
        existing.ExtraJson = extra != null ? JsonConvert.SerializeObject(extra) : null;
    }

    internal static double Percentile(IList<double> xs, double q)
    {
        return StatsHelpers.Quantile(xs, q);
    }
}
