using Models;

namespace WSM.ViewModels.Workspaces;

public class MigrateViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    /// <summary>The bundles of the workspace's account and region.</summary>
    public List<Bundle> Bundles { get; set; }

    public string BundleId { get; set; }
}
