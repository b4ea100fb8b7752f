/*
 * Turns a metric series into time windows around clusters of breaching samples. Points at or above
 * the threshold are sorted by time and grouped while each gap to the previous breach is at most
 * mergeGap, and each group becomes a MetricSpikeWindow widened by buffer on both sides. With
 * breaches at 10:00, 10:05 and 10:30, a 10-minute gap and a 15-minute buffer, the result is
 * 09:45–10:20 and 10:15–10:45, so buffered windows can overlap.
 */
namespace Models.WorkspaceAdvisor
{
    public sealed class MetricSpikeWindowService : IMetricSpikeWindowService
    {
        public IReadOnlyList<MetricSpikeWindow> FindSpikeWindows(
            MetricSeries series,
            AdvisorIssueCategory category,
            double threshold,
            TimeSpan mergeGap,
            TimeSpan buffer)
        {
            var breaches = series.Points
                .Where(x => x.Value >= threshold)
                .OrderBy(x => x.TimestampUtc)
                .ToList();

            if (breaches.Count == 0)
            {
                return Array.Empty<MetricSpikeWindow>();
            }

            var windows = new List<MetricSpikeWindow>();

            var currentGroup = new List<MetricPoint>
            {
                breaches[0]
            };

            foreach (var point in breaches.Skip(1))
            {
                // The gap is measured from the group's latest point, so a long run of closely
                // spaced breaches stays one window however long it lasts.
                var previousPoint = currentGroup[^1];

                if (point.TimestampUtc - previousPoint.TimestampUtc <= mergeGap)
                {
                    currentGroup.Add(point);
                    continue;
                }

                windows.Add(BuildWindow(series.MetricName, category, threshold, currentGroup, buffer));
                currentGroup = new List<MetricPoint> { point };
            }

            // The loop closes a group only when a later breach starts a new one, so the last group
            // is added here.
            windows.Add(BuildWindow(series.MetricName, category, threshold, currentGroup, buffer));

            return windows;
        }

        private static MetricSpikeWindow BuildWindow(
            string metricName,
            AdvisorIssueCategory category,
            double threshold,
            IReadOnlyList<MetricPoint> points,
            TimeSpan buffer)
        {
            var firstBreach = points.Min(x => x.TimestampUtc);
            var lastBreach = points.Max(x => x.TimestampUtc);

            return new MetricSpikeWindow
            {
                MetricName = metricName,
                Category = category,
                StartUtc = firstBreach.Subtract(buffer),
                EndUtc = lastBreach.Add(buffer),
                Threshold = threshold,
                MaximumValue = points.Max(x => x.Value),
                AverageValue = points.Average(x => x.Value),
                SampleCount = points.Count
            };
        }
    }
}
