namespace Models.IntentEngine
{
    /// <summary>
    /// Anomaly filters read from a question. A null value does not filter.
    /// </summary>
    public class AnomalyFilterIntent
    {
        /// <summary>
        /// Part of the metric name, e.g. "CPU" or "Memory".
        /// </summary>
        public string MetricContains { get; set; }
        /// <summary>
        /// "Low", "Medium" or "High".
        /// </summary>
        public string MinSeverity { get; set; }
        /// <summary>
        /// "Open" or "Closed".
        /// </summary>
        public string StatusIn { get; set; }
        public double? MinScore { get; set; }
        public int? MaxResultsPerWorkspace { get; set; }
    }
}
