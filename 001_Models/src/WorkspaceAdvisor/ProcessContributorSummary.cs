/*
 * Aggregated usage of one process across samples: peak and mean CPU, memory in bytes and process
 * count; ProcessEvidenceSummary holds lists of these for CPU and for memory.
 */
namespace Models.WorkspaceAdvisor
{
    public sealed class ProcessContributorSummary
    {
        public required string ProcessName { get; init; }
        public string? ProcessUsername { get; init; }

        public int SampleCount { get; init; }

        public int MaxProcessorUsage { get; init; }
        public double AverageProcessorUsage { get; init; }

        public long MaxMemoryBytes { get; init; }
        public double AverageMemoryBytes { get; init; }

        public int MaxProcessCount { get; init; }
        public double AverageProcessCount { get; init; }
    }
}
