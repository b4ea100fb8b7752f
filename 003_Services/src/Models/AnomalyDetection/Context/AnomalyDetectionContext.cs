using Models.Context;

namespace Models.AnomalyDetection.Context
{
    /// <summary>
    /// The detection run's shared state, passed to every anomaly metric detector in turn. The
    /// service fills the lookups once; each detector reads the aggregates of its own metric and
    /// adds what it finds to NewAlerts, which the service then checks against the suppressors and
    /// saves.
    /// </summary>
    public class AnomalyDetectionContext
    {
        public WsmContext Db { get; set; }

        public DateTime NowUtc { get; set; }

        /// <summary>
        /// The latest complete window of each instance and metric, from the windows the run looks
        /// at.
        /// </summary>
        public List<AnomalyMetricAggregated> LatestAggregates { get; set; } = new();

        public Dictionary<(string InstanceId, string Metric), WorkspaceBaseline> Baselines { get; set; } = new();

        /// <summary>The workspace of each instance, keyed by computer name (case-insensitive).</summary>
        public Dictionary<string, DirectoryWorkspace> Workspaces { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<(string BundleId, string ComputeTypeName, string Region, byte HourOfWeek, string Metric), CohortBand> CohortBands { get; set; } = new();

        /// <summary>
        /// Alerts already held for the instances in the run that are still open or acknowledged,
        /// or were raised after the oldest window the run looks at.
        /// </summary>
        public List<AnomalyAlert> ExistingAlerts { get; set; } = new();

        public List<AnomalyAlert> NewAlerts { get; set; } = new();
    }
}
