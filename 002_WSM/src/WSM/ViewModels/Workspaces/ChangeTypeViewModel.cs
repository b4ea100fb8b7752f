using Amazon.WorkSpaces;

namespace WSM.ViewModels.Workspaces;

public class ChangeTypeViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    public List<Compute> ComputeTypes { get; set; }

    /// <summary>The chosen compute type name, e.g. STANDARD; it converts to Compute on use.</summary>
    public string ComputeType { get; set; }
}
