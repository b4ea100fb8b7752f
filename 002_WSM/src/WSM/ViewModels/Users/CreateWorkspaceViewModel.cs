/*
 * Form model for creating a WorkSpace. It holds the posted account, region, directory, bundle and
 * profile choices, plus mode and encryption flags. The server fills the lists of accounts,
 * regions, directories, bundles, running modes, compute types and profiles. No field carries a
 * validation attribute, so model validation checks nothing here.
 */
using System.ComponentModel.DataAnnotations;
using Amazon.WorkSpaces;

namespace WSM.ViewModels.Users;

public class CreateWorkspaceViewModel
{
    [Display(Name = "Username")]
    public string UserName { get; set; }

    public string Email { get; set; }

    [Display(Name = "Type")]
    public List<Compute> ComputeType { get; set; }

    [Display(Name = "Running Mode")]
    public List<RunningMode> RunningMode { get; set; }

    public bool AutoProvision { get; set; }

    public bool FilteredBundles { get; set; }

    public List<AWSAccount> Accounts { get; set; }

    [Display(Name = "Bundles")]
    public List<Bundle> Bundles { get; set; }

    public List<string> Regions { get; set; }

    [Display(Name = "Directorys")]
    public List<Models.Directory> Directorys { get; set; }

    [Display(Name = "Select Account")]
    public string AccountId { get; set; }

    [Display(Name = "Select Region")]
    public string RegionId { get; set; }

    /// <summary>
    /// Nullable, so no profile has to be chosen.
    /// </summary>
    [Display(Name = "Select Auto Provision Profile")]
    public int? ProfileId { get; set; }

    [Display(Name = "Select Directory")]
    public string DirectoryId { get; set; }

    [Display(Name = "Select Bundle")]
    public string BundleId { get; set; }

    public string Mode { get; set; }

    public List<AutoProvision> Profiles { get; set; }

    [Display(Name = "Encrypt Root Voume")]
    public bool EncryptRoot { get; set; }

    [Display(Name = "Encrypt User Voume")]
    public bool EncryptUser { get; set; }
}
