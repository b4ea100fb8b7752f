/*
 * Holds the WorkspaceLowDiskVolume rows for the low disk volume report.
 */
using Models.Workspace;

namespace WSM.ViewModels.Reports;

public class WorkspacesLowDiskVolumeViewModel
{
    public List<WorkspaceLowDiskVolume> Workspaces { get; set; }
}
