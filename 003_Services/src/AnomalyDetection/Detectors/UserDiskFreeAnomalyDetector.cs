using Models.AnomalyDetection;

namespace Services.AnomalyDetection.Detectors;

/// <summary>Free space on the user disk below its baseline.</summary>
public sealed class UserDiskFreeAnomalyDetector : BaselineAnomalyDetector
{
    public override string MetricName => AnomalyMetrics.UserFreeGb;
}
