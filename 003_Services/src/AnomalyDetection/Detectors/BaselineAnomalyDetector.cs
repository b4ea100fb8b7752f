using Models;
using Models.AnomalyDetection;
using Models.AnomalyDetection.Context;
using Models.AnomalyDetection.Detector;
using Newtonsoft.Json;

namespace Services.AnomalyDetection.Detectors;

/// <summary>
/// Raises an alert for an instance when the value of its latest window lies at least
/// <see cref="AnomalyMetricProfile.InfoScore" /> dispersions past the centre of its own baseline,
/// on the bad side for the metric. For metrics where high is bad, a cohort band for the
/// workspace's bundle, compute type, region and hour of week, when there is one, must also be
/// exceeded at P90: a value its peers reach at that hour is not an anomaly. No baseline, no alert.
/// An instance with an open or acknowledged alert for the metric, or whose window was already
/// alerted on, gets no second one.
/// </summary>
public abstract class BaselineAnomalyDetector : IAnomalyMetricDetector
{
    public abstract string MetricName { get; }

    public Task DetectAsync(AnomalyDetectionContext ctx, CancellationToken cancellationToken = default)
    {
        var highIsBad = AnomalyMetricProfile.HighIsBad(MetricName);

        foreach (var agg in ctx.LatestAggregates.Where(a => a.MetricName == MetricName))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!ctx.Baselines.TryGetValue((agg.InstanceId, MetricName), out var baseline) || baseline.Dispersion <= 0)
                continue;

            var observed = AnomalyMetricProfile.WindowValue(MetricName, agg);
            var distance = highIsBad ? observed - baseline.Center : baseline.Center - observed;
            var score = (double)(distance / baseline.Dispersion);
            if (score < AnomalyMetricProfile.InfoScore)
                continue;

            var windowEnd = agg.WindowStartUtc + AnomalyMetricProfile.WindowLength;
            if (ctx.ExistingAlerts.Any(a => string.Equals(a.InstanceId, agg.InstanceId, StringComparison.OrdinalIgnoreCase) &&
                                            a.Metric == MetricName &&
                                            (a.Status == AnomalyAlertStatus.Open || a.Status == AnomalyAlertStatus.Acknowledged ||
                                             a.DetectedUtc >= windowEnd)))
                continue;

            ctx.Workspaces.TryGetValue(agg.InstanceId, out var ws);

            CohortBand band = null;
            if (ws != null && ws.BundleId != null && ws.ComputeTypeName != null && ws.Region != null)
                ctx.CohortBands.TryGetValue((ws.BundleId, ws.ComputeTypeName, ws.Region,
                    AnomalyMetricProfile.HourOfWeek(agg.WindowStartUtc), MetricName), out band);

            if (highIsBad && band?.P90 != null && observed <= band.P90.Value)
                continue;

            var evidence = new
            {
                agg.WindowStartUtc,
                agg.Unit,
                agg.P50,
                agg.P90,
                agg.Min,
                agg.Max,
                agg.SampleCount,
                agg.Delta,
                Direction = highIsBad ? "above" : "below",
                Cohort = band == null ? null : new { band.P50, band.P90, band.P95, band.P99 }
            };

            ctx.NewAlerts.Add(new AnomalyAlert
            {
                InstanceId = agg.InstanceId,
                WorkSpId = ws?.WorkSpId,
                Username = ws?.Username,
                Metric = MetricName,
                Severity = AnomalyMetricProfile.Severity(score),
                Score = Math.Round((decimal)score, 4),
                Observed = observed,
                BaselineCenter = baseline.Center,
                BaselineDispersion = baseline.Dispersion,
                EvidenceJson = JsonConvert.SerializeObject(evidence),
                Status = AnomalyAlertStatus.Open,
                DetectedUtc = ctx.NowUtc
            });
        }

        return Task.CompletedTask;
    }
}
