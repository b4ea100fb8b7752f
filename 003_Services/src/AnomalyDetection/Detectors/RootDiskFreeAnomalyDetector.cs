using Models.AnomalyDetection;

namespace Services.AnomalyDetection.Detectors;

/// <summary>Free space on the root disk below its baseline.</summary>
public sealed class RootDiskFreeAnomalyDetector : BaselineAnomalyDetector
{
    public override string MetricName => AnomalyMetrics.RootFreeGb;
}
