namespace WSM.ViewModels.Workspaces;

/// <summary>
/// One lifecycle action on one workspace. Action is STOP, START, REBOOT, RESTORE, REBUILD or
/// BOOTMOVE; SamAccount is read only by BOOTMOVE.
/// </summary>
public class ModifyWorkspaceViewModel
{
    /// <summary>The AWS workspace id (ws-…), not the local DirectoryWorkspaceId.</summary>
    public string Id { get; set; }

    public string Action { get; set; }

    public string SamAccount { get; set; }
}
