namespace Models.WorkspaceAdvisor
{
    /// <summary>
    /// One check of a workspace's metrics; the advisor runs every registered rule.
    /// </summary>
    public interface IWorkSpaceAdvisorRule
    {
        IEnumerable<WorkSpaceAdvisorIssue> Evaluate(
            IReadOnlyDictionary<string, MetricSeries> metrics,
            IReadOnlyList<AdvisorContributor> contributors,
            WorkSpaceAdvisorOptions options);
    }

    public interface IMetricSpikeWindowService
    {
        IReadOnlyList<MetricSpikeWindow> FindSpikeWindows(
            MetricSeries series,
            AdvisorIssueCategory category,
            double threshold,
            TimeSpan mergeGap,
            TimeSpan buffer);
    }

    public enum AdvisorIssueCategory
    {
        Cpu,
        CpuLoad,
        Memory,
        MemoryPressure,
        RootVolume,
        UserVolume,
        Connectivity,
        Latency,
        PacketLoss,
        Availability,
        Session
    }

    /// <summary>
    /// Ordered by urgency: the advisor sorts issues by it, highest first.
    /// </summary>
    public enum AdvisorSeverity
    {
        Low,
        Medium,
        High,
        Critical
    }
}
