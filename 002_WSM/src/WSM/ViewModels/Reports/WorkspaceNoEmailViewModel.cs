/*
 * Holds the WorkspaceNoEmail rows for the report of that name.
 */
using Models.Workspace;

namespace WSM.ViewModels.Reports;

public class WorkspaceNoEmailViewModel
{
    public List<WorkspaceNoEmail> Workspaces { get; set; }
}
