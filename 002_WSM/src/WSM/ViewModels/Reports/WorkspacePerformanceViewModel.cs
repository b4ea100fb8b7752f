using Models.Workspace;

namespace WSM.ViewModels.Reports;

/// <summary>
/// The over- or under-provisioned workspaces report.
/// </summary>
public class WorkspacePerformanceViewModel
{
    public List<WorkspacePerformance> Workspaces { get; set; }
}
