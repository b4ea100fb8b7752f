namespace Models.IntentEngine
{
    /// <summary>
    /// Process filters read from a question. A null value does not filter.
    /// </summary>
    public class ProcessFilterIntent
    {
        public string ProcessNameContains { get; set; }
        public double? MinCpuPercent { get; set; }
        public double? MinMemoryPercent { get; set; }
        public int? MaxResultsPerWorkspace { get; set; }
    }
}
