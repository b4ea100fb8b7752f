namespace WSM.ViewModels.Workspaces;

public class ChangeRebootHourViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    /// <summary>0 to 23; null, or any other value, clears the reboot hour.</summary>
    public int? RebootHour { get; set; }
}
