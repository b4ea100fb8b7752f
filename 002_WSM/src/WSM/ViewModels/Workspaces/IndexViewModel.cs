using Models;
using Directory = Models.Directory;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// The workspace list page.
/// </summary>
public class IndexViewModel
{
    public bool IsMmr { get; set; }

    public bool ShowUsername { get; set; }

    public bool ShowDisplayName { get; set; }

    public List<Region> Regions { get; set; }

    public List<AWSAccount> Accounts { get; set; }

    public List<Directory> Directories { get; set; }

    /// <summary>The auto-provision profiles.</summary>
    public List<AutoProvision> Profiles { get; set; }

    /// <summary>The signed-in user's chosen columns; null when the user has none saved.</summary>
    public UserWorkspaceColumnConfiguration UserColumnConfiguration { get; set; }
}
