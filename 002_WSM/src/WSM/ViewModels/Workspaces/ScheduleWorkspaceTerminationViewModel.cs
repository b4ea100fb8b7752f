/*
 * Names a WorkSpace by both ids, with an optional termination date.
 */
namespace WSM.ViewModels.Workspaces;

public class ScheduleWorkspaceTerminationViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    public DateTime? TerminationDate { get; set; }
}
