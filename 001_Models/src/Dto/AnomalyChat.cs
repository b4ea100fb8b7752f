namespace Models.Dto;

/// <summary>
/// LookbackMinutes is nullable, so an unset window stays distinct from zero.
/// </summary>
public class AnomalyChatRequest
{
    public string Question { get; set; }

    /// <summary>Engine used to answer; defaults to "rule".</summary>
    public string Engine { get; set; } = "rule";

    public string ComputerName { get; set; }

    public int? LookbackMinutes { get; set; }
}

/// <summary>
/// Candidates starts empty, so Count works without a null test. Summary and EstateSummary stay null
/// unless filled.
/// </summary>
public class AnomalyChatResponse
{
    public string Answer { get; set; }

    public WorkspaceHealthSummary Summary { get; set; }

    public bool Success { get; set; }

    public string Mode { get; set; }

    /// <summary>
    /// Typed as object, so any usage shape can be attached; readers must cast.
    /// </summary>
    public object TokenUsage { get; set; }

    /// <summary>Populated when the question is an estate-wide count metric.</summary>
    public EstateSummaryResult EstateSummary { get; set; }

    /// <summary>
    /// Candidate WorkSpaces the UI can present for user selection when the question
    /// matches more than one WorkSpace.
    /// </summary>
    public List<WorkspaceCandidateDto> Candidates { get; set; } = new();
}

/// <summary>
/// Lightweight identity for a candidate WorkSpace (used by the chat UI's
/// candidate-selection step when the user's question matches multiple WorkSpaces).
/// </summary>
public class WorkspaceCandidateDto
{
    public string WorkspaceId { get; set; }
    public string ComputerName { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string DisplayName { get; set; }
}
