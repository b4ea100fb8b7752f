namespace Services.AnomalyDetection.Aggregators;

/// <summary>
/// One aggregation window, passed to every <see cref="IMetricAggregator" /> in turn: the samples
/// taken in it and the previous window's aggregates to compute deltas against.
/// </summary>
public sealed class MetricAggregationContext
{
    public DateTime WindowStartUtc { get; set; }

    public List<RawStatsSample> Stats { get; set; } = [];

    /// <summary>
    /// Startup times in the window, by compute type, in milliseconds.
    /// </summary>
    public List<(string ComputeTypeName, double TotalMs)> StartupMetrics { get; set; } = [];

    /// <summary>
    /// The previous window's aggregate for each instance and metric name. For startup time the
    /// instance is the compute type name.
    /// </summary>
    public Dictionary<(string InstanceId, string MetricName), PreviousAggregateSnapshot> PreviousAggregates { get; set; } = new();
}
