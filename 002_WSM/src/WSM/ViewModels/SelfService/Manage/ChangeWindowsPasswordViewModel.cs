/*
 * Form model for a self-service Windows password change. It holds the posted current, new and
 * confirmation passwords, plus server-set fields describing the account's password rules, account
 * status and result messages.
 */
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.SelfService.Manage;

public class ChangeWindowsPasswordViewModel
{
    public string Email { get; set; }

    /// <summary>
    /// The message fills {0} with the display name and {2} with the minimum. For example, a
    /// 5-character value fails with "The Current Password must be at least 6 characters long."; a
    /// value over 100 characters also fails.
    /// </summary>
    [Required]
    [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
    [DataType(DataType.Password)]
    [Display(Name = "Current Password")]
    public string OldPassword { get; set; }

    [Required]
    [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
    [DataType(DataType.Password)]
    [Display(Name = "Password")]
    public string NewPassword { get; set; }

    /// <summary>
    /// Compare fails whenever this differs from NewPassword, including when it is left empty.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(Name = "Confirm password")]
    [Compare("NewPassword", ErrorMessage = "The password and confirmation password do not match.")]
    public string ConfirmPassword { get; set; }

    public int PasswordLength { get; set; }

    public string ScreenText { get; set; }

    public string ErrorMessage { get; set; }

    public string SuccessMessage { get; set; }

    public CustomPassword CustomPassword { get; set; }

    public int? LastChangedDays { get; set; }

    public bool PasswordDoesntExpire { get; set; }

    public bool UserCannotChangePassword { get; set; }

    public bool HasAdAccount { get; set; }

    public string SanitizedPasswordText { get; set; }
}
