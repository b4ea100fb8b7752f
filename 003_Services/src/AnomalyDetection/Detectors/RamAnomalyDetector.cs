/*
 * Defines the RAM detector by naming the RAM metric; all of its detection logic is inherited from
 * BaselineAnomalyDetector.
 */
using Models.AnomalyDetection;

namespace Services.AnomalyDetection.Detectors;

/// <summary>RAM above its baseline.</summary>
public sealed class RamAnomalyDetector : BaselineAnomalyDetector
{
    public override string MetricName => AnomalyMetrics.Ram;
}
