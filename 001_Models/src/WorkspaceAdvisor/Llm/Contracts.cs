/*
 * Defines the data going into and coming out of a WorkSpace review: an input that bundles a
 * workspace's time window with metric summaries, rule findings and process evidence, and a review
 * made of an overall status, issues with their process contributors, next checks and notes. Most
 * strings in the review classes start with fallback text, so a partly filled review still reads
 * sensibly.
 */
using System.Text.Json.Serialization;

namespace Models.WorkspaceAdvisor.Llm;

/// <summary>
/// The identifier and the time window must be set at creation, and the three lists start empty.
/// </summary>
public sealed class WorkSpaceAdvisorLlmInput
{
    public required string WorkspaceId { get; init; }
    public required DateTimeOffset StartTimeUtc { get; init; }
    public required DateTimeOffset EndTimeUtc { get; init; }
    public List<MetricSummaryForLlm> MetricSummaries { get; init; } = [];
    public List<RuleFindingForPrompt> RuleFindings { get; init; } = [];
    public List<ProcessEvidenceForPrompt> ProcessEvidence { get; init; } = [];
}

public sealed class WorkSpaceAdvisorResult
{
    public required WorkSpaceAdvisorReport RuleBasedReport { get; init; }
}

public sealed class WorkSpaceLlmIssueReview
{
    public string Category { get; set; } = "Unknown";
    public string Severity { get; set; } = "Medium";
    public string Title { get; set; } = "Issue detected";
    public string Impact { get; set; } = "";
    public string EvidenceSummary { get; set; } = "";
    public string LikelyCause { get; set; } = "";
    public string RecommendedAction { get; set; } = "";
    public List<LlmProcessContributorReview> ProcessContributors { get; set; } = [];
}

public sealed class LlmProcessContributorReview
{
    /// <summary>
    /// The null! initialiser silences the nullable warning, but the property still starts out null.
    /// </summary>
    public string ProcessUsername { get; set; } = null!;
    public string ProcessName { get; set; } = "";
    public string Confidence { get; set; } = "Medium";
    public string Evidence { get; set; } = "";
    public string Recommendation { get; set; } = "";
}

public sealed class WorkSpaceLlmReview
{
    public string OverallStatus { get; set; } = "Monitor";
    public string ExecutiveSummary { get; set; } = "The WorkSpace advisor review completed.";
    public List<WorkSpaceLlmIssueReview> Issues { get; set; } = [];

    /// <summary>
    /// This list, like Notes, is read and written through FlexibleStringListJsonConverter instead
    /// of the default list handling.
    /// </summary>
    [JsonConverter(typeof(FlexibleStringListJsonConverter))]
    public List<string> RecommendedNextChecks { get; set; } = [];

    [JsonConverter(typeof(FlexibleStringListJsonConverter))]
    public List<string> Notes { get; set; } = [];
}
