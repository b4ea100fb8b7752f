using Models.Dto;

namespace Services.WorkspaceHealth;

/// <summary>
/// Anomaly explanation for a WorkspaceHealthSummary.
/// </summary>
public interface IAnomalyExplanationService {
    /// <summary>
    /// The answer is text built from the question and the supplied summary.
    /// </summary>
    Task<string> ExplainAsync(
        string               question,
        WorkspaceHealthSummary summary);
}
