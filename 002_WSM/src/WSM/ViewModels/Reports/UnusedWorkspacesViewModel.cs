using Models.Workspace;

namespace WSM.ViewModels.Reports;

public class UnusedWorkspacesViewModel
{
    /// <summary>The number of days without use the report was asked for.</summary>
    public int Days { get; set; }

    public List<UnusedWorkspace> Workspaces { get; set; }
}
