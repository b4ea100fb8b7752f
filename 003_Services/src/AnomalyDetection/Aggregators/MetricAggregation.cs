/*
 * Defines two data shapes: a per-instance sample of CPU, RAM, free disk and network readings, and
 * a set of nullable summary statistics (min, max and percentiles) kept from an earlier aggregation
 * window.
 */
namespace Services.AnomalyDetection.Aggregators;

public sealed class RawStatsSample
{
    public string InstanceId { get; init; } = null!;
    public double CpuPct { get; init; }
    public double RamPct { get; init; }
    public double RootFreeGb { get; init; }
    public double UserFreeGb { get; init; }
    public double NetRecvMb { get; init; }
    public double NetSentMb { get; init; }
}

/// <summary>
/// Every statistic is a nullable decimal, so an absent value can be told apart from a real zero.
/// </summary>
public sealed class PreviousAggregateSnapshot
{
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public decimal? P50 { get; init; }
    public decimal? P90 { get; init; }
    public decimal? P95 { get; init; }
    public decimal? P99 { get; init; }
}
