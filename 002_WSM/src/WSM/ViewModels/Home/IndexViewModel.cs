using Models.Dto;
using WSM.ViewModels.Ec2;

namespace WSM.ViewModels.Home;

/// <summary>
/// The self-service home page: the signed-in user's workspaces and EC2 instances, and the
/// portal settings that decide which actions the page offers.
/// </summary>
public class IndexViewModel
{
    public bool IsValidAdmin { get; set; }

    /// <summary>The portal runs as a managed (MRR) installation.</summary>
    public bool MRR { get; set; }

    /// <summary>True once at least one of the user's workspaces was found in AWS.</summary>
    public bool HasWorkspace { get; set; }

    public string SamAccountName { get; set; }

    public bool CloudPaging { get; set; }

    /// <summary>Scheduled reboots are on, so the user may pick a reboot hour.</summary>
    public bool AutoReboot { get; set; }

    public bool DisableSelfService { get; set; }

    public bool FlexAppEnable { get; set; }

    public bool IsAppStream { get; set; }

    public bool IsWorkSpaces { get; set; }

    public bool UserMigrate { get; set; }

    public bool UserRebuild { get; set; }

    public bool UserRestore { get; set; }

    public List<WorkspaceDetails> MyWorkSpaces { get; set; }

    public List<ViewInstanceDetails> MyEc2WorkSpaces { get; set; }
}
