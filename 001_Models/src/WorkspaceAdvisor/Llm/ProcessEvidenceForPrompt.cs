/*
 * Groups the process evidence for one issue category over a UTC time window: the top CPU and
 * memory processes, the suspected contributors and an optional hint.
 */
namespace Models.WorkspaceAdvisor.Llm;

public sealed class ProcessEvidenceForPrompt
{
    public required string RelatedIssueCategory { get; init; }

    public required DateTimeOffset WindowStartUtc { get; init; }
    public required DateTimeOffset WindowEndUtc { get; init; }

    /// <summary>
    /// Each list starts out empty rather than null.
    /// </summary>
    public List<ProcessContributorForPrompt> TopCpuProcesses { get; init; } = [];
    public List<ProcessContributorForPrompt> TopMemoryProcesses { get; init; } = [];

    public string? InterpretationHint { get; init; }
    
    public List<SuspectedProcessContributor> SuspectedContributors { get; init; } = [];
}
