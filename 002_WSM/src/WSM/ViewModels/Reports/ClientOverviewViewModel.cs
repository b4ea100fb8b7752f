
/*
 * Wraps the per-version WorkSpaces client summaries for the client overview report.
 */
namespace WSM.ViewModels.Reports;

public class ClientOverviewViewModel
{
    public List<WorkspaceClientVersionSummaryDto> Clients { get; set; }
}
