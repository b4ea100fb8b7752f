namespace Models.Dto;

/// <summary>
/// The costliest workspace record of the last month-end, with its workspace and average recent
/// usage. Memory and CPU stay null when no usage figures were found.
/// </summary>
public class CostSummaryHighlight
{
    public Hours Highlight { get; set; }

    public DirectoryWorkspace Workspace { get; set; }

    public double? Memory { get; set; }

    public double? CPU { get; set; }
}
