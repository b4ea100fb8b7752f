using System.Threading;
using System.Threading.Tasks;
using Models.Context;

namespace Services.AnomalyDetection.Aggregators;

/// <summary>
/// Defines a contract for metric aggregation plugins used in anomaly detection.
/// Each implementation is responsible for computing one specific metric type.
/// </summary>
public interface IMetricAggregator
{
    /// <summary>
    /// Unique name of the metric.
    /// </summary>
    string MetricName { get; }

    /// <summary>
    /// Aggregates data for the time window given by the context.
    /// </summary>
    /// <param name="db">Entity Framework context for database access.</param>
    /// <param name="ctx">Context containing the aggregation time window.</param>
    /// <param name="cancellationToken">Cancellation token for async control.</param>
    Task AggregateAsync(WsmContext db, MetricAggregationContext ctx, CancellationToken cancellationToken = default);
}
