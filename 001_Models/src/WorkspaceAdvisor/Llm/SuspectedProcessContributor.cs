/*
 * Describes a process suspected of causing an issue, with a string confidence, a reason, and its
 * CPU and memory statistics during the spike.
 */
namespace Models.WorkspaceAdvisor.Llm;

public sealed partial class SuspectedProcessContributor
{
    public required string RelatedIssueCategory { get; init; }

    public string? ProcessUsername { get; init; }

    public required string Confidence { get; init; }

    public required string Reason { get; init; }

    public int SamplesDuringSpike { get; init; }
    public int TotalSpikeSamples { get; init; }
    /// <summary>
    /// Stored exactly as given; nothing here derives it from the two sample counts.
    /// </summary>
    public double SpikeSampleCoveragePercent { get; init; }

    public double AverageCpuDuringSpike { get; init; }
    public int MaxCpuDuringSpike { get; init; }

    public double AverageMemoryMbDuringSpike { get; init; }
    public double MaxMemoryMbDuringSpike { get; init; }

}
