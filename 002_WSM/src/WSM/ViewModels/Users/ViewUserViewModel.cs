/*
 * Carries one user's details to a view: account names, email, encryption and product flags, the
 * selected region and account, and the user's WorkSpaces. It also carries the auto-provision
 * profiles, running modes, bundles, directories, accounts and regions offered as choices. No list
 * is initialized, so each stays null until it is set.
 */
using Amazon.WorkSpaces;

namespace WSM.ViewModels.Users;

public class ViewUserViewModel
{
    public string SamAccount { get; set; }

    public bool DisableAutoEncrypt { get; set; }

    public bool EncryptRoot { get; set; }

    public bool EncryptUser { get; set; }

    public string Domain { get; set; }

    public string Username { get; set; }

    public string Email { get; set; }

    public bool IsAppStream { get; set; }

    public bool IsWorkSpaces { get; set; }

    public string DisplayName { get; set; }

    public bool AutoProvision { get; set; }

    public string RegionId { get; set; }

    public string AccountId { get; set; }

    public List<DirectoryWorkspace> MyWorkSpaces { get; set; }

    public List<AutoProvision> AutoProvisionProfiles { get; set; }

    public List<RunningMode> RunningMode { get; set; }

    public List<Bundle> Bundles { get; set; }

    public List<Models.Directory> Directories { get; set; }

    public List<AWSAccount> Accounts { get; set; }

    public List<Region> Regions { get; set; }
}
