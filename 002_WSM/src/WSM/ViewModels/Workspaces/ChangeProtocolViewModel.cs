namespace WSM.ViewModels.Workspaces;

public class ChangeProtocolViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    /// <summary>The protocol to switch to: WSP or PCOIP.</summary>
    public string Protocol { get; set; }
}
