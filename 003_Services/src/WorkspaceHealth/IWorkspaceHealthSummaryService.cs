/*
 * Declares the question-to-answer steps for WorkSpace health: analysis feeds the estate summary,
 * which feeds the answer text, beside per-machine summaries over a time window and candidate
 * lookup.
 */
using Models.Dto;

namespace Services.WorkspaceHealth;

/// <summary>
/// Builds a WorkspaceHealthSummary for a single WorkSpace and answers
/// estate-wide questions.
/// </summary>
public interface IWorkspaceHealthSummaryService {

    Task<List<WorkspaceCandidateDto>> ResolveCandidatesAsync(string questionText);

    Task<QuestionAnalysisResult> AnalyseQuestionAsync(
        string            question,
        CancellationToken cancellationToken = default);

    Task<EstateSummaryResult> BuildEstateSummaryAsync(QuestionAnalysisResult analysis);

    /// <summary>
    /// Takes the summary built by BuildEstateSummaryAsync together with the original question text.
    /// </summary>
    Task<string> BuildEstateSummaryAnswerAsync(EstateSummaryResult summary, string question);

    Task<WorkspaceHealthSummary> BuildSummaryAsync(
        string   computerName,
        DateTime windowStartUtc,
        DateTime windowEndUtc);
}
