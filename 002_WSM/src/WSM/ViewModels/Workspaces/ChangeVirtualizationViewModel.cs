namespace WSM.ViewModels.Workspaces;

public class ChangeVirtualizationViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    /// <summary>Whether nested virtualization is on now; the post toggles it.</summary>
    public bool CurrentState { get; set; }
}
