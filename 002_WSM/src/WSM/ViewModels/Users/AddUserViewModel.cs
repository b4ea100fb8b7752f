/*
 * Form model for adding a user together with WorkSpace placement fields. The posted identity,
 * contact, password and placement fields carry validation attributes. The server fills the
 * profile, region, account, directory, bundle, running mode and compute type lists to populate
 * choices. Errors starts as an empty list from the constructor; every other list starts null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Amazon.WorkSpaces;

namespace WSM.ViewModels.Users;

public class AddUserViewModel
{
    /// <summary>
    /// Creates Errors up front so code can add messages without a null check; no other list is
    /// initialized here.
    /// </summary>
    public AddUserViewModel()
    {
        Errors = new List<string>();
    }

    /// <summary>
    /// Required fails model validation when Username is missing or empty; the Display name appears
    /// in labels and messages.
    /// </summary>
    [Required]
    [Display(Name = "Username")]
    public string UserName { get; set; }

    public bool FilteredBundles { get; set; }

    public string DisplayName { get; set; }

    [Required]
    [Display(Name = "Forename")]
    public string FirstName { get; set; }

    [Required]
    [Display(Name = "Last name")]
    public string LastName { get; set; }

    /// <summary>
    /// Required makes Email mandatory; DataType.EmailAddress marks it for email-style rendering.
    /// </summary>
    [Required]
    [DataType(DataType.EmailAddress, ErrorMessage = "E-Mail is Not valid")]
    public string Email { get; set; }

    public string UserGroup { get; set; }

    public string Error { get; set; }

    public string Mode { get; set; }

    public string Type { get; set; }

    public string JobTitle { get; set; }

    public string Department { get; set; }

    public string Company { get; set; }

    /// <summary>
    /// Telephone is Required, so a blank value fails validation.
    /// </summary>
    [Required]
    public string Telephone { get; set; }

    [Display(Name = "Select Auto Provision Profile")]
    public int? ProfileId { get; set; }

    public List<AutoProvision> Profiles { get; set; }

    public bool AutoProvision { get; set; }

    [Display(Name = "Select Region")]
    public string RegionId { get; set; }

    [Display(Name = "Select Account")]
    public string AccountId { get; set; }

    [Display(Name = "Select Bundle")]
    public string BundleId { get; set; }

    [Display(Name = "Select Directory")]
    public string DirectoryId { get; set; }

    public bool IsValidAdmin { get; set; }

    /// <summary>
    /// The message fills {0} with "Password" and {2} with 6. A 4-character entry fails with "The
    /// Password must be at least 6 characters long."; more than 100 characters also fails.
    /// </summary>
    [Required]
    [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
    [DataType(DataType.Password)]
    [Display(Name = "Password")]
    public string Password { get; set; }

    /// <summary>
    /// Compare fails with "Passwords do not match" whenever this differs from Password, including
    /// when left empty.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(Name = "Confirm")]
    [Compare("Password", ErrorMessage = "Passwords do not match")]
    public string ConfirmPassword { get; set; }

    [Display(Name = "Running Mode")]
    public List<RunningMode> RunningMode { get; set; }

    [Display(Name="Type")]
    public List<Compute> ComputeType { get; set; }

    [Display(Name = "Bundles")]
    public List<Bundle> Bundles { get; set; }

    [Display(Name = "Directorys")]
    public List<Models.Directory> Directorys { get; set; }

    public List<string> Regions { get; set; }

    public List<AWSAccount> Accounts { get; set; }
    public List<string> Errors { get; set; }

    [Display(Name = "Encrypt Root Voume")]
    public bool EncryptRoot { get; set; }

    [Display(Name = "Encrypt User Voume")]
    public bool EncryptUser { get; set; }

    public int DirectoryWorkspaceId { get; set; }

    public string OriginalSamAccount { get; set; }
}
