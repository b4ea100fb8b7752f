/*
 * Carries one metric's statistics snapshot, with optional aggregates and threshold breach counts,
 * in a flat init-only shape.
 */
namespace Models.WorkspaceAdvisor.Llm;

public sealed class MetricSummaryForLlm
{
    public required string MetricName { get; init; }
    public required string Unit { get; init; }
    /// <summary>
    /// Nullable aggregates and threshold let a summary carry no value when none is available.
    /// </summary>
    public double? Average { get; init; }
    public double? Minimum { get; init; }
    public double? Maximum { get; init; }
    public double? P95 { get; init; }
    public int SampleCount { get; init; }
    public double? Threshold { get; init; }
    public int BreachingSampleCount { get; init; }
    public double BreachingSamplePercentage { get; init; }
    public bool HasBreachedThreshold { get; init; }
}
