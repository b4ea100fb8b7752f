/*
 * Each detector names its metric and runs asynchronously against a shared AnomalyDetectionContext.
 */
using Models.AnomalyDetection.Context;

namespace Models.AnomalyDetection.Detector
{
    public interface IAnomalyMetricDetector
    {
        string MetricName { get; }
        Task DetectAsync(AnomalyDetectionContext ctx, CancellationToken cancellationToken = default);
    }
}
