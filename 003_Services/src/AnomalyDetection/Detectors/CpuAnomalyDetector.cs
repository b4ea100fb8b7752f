/*
 * Defines the CPU detector by naming the CPU metric; all of its detection logic is inherited from
 * BaselineAnomalyDetector.
 */
using Models.AnomalyDetection;

namespace Services.AnomalyDetection.Detectors;

/// <summary>CPU above its baseline.</summary>
public sealed class CpuAnomalyDetector : BaselineAnomalyDetector
{
    public override string MetricName => AnomalyMetrics.Cpu;
}
