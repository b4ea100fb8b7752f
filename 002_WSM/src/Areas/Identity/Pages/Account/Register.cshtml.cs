/*
 * Handles the invitation sign-up form. The data annotations on InputModel are checked first, then
 * UserManager creates a WsmUser whose user name and e-mail are the same address, and on success
 * the browser goes to Login without being signed in. Errors that Identity reports, such as a taken
 * user name or a password its options reject, are shown on the same page.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace WSM.Areas.Identity.Pages.Account;

/// <summary>The page an invitation links to: creates a portal account whose user name is its e-mail.</summary>
[AllowAnonymous]
public class RegisterModel : PageModel
{
    private readonly UserManager<WsmUser> _userManager;

    public RegisterModel(UserManager<WsmUser> userManager) => _userManager = userManager;

    [BindProperty]
    public InputModel Input { get; set; } = new();

    public class InputModel
    {
        [Required, EmailAddress, Display(Name = "Email")]
        public string Email { get; set; }

        [Required, Display(Name = "First Name")]
        public string FirstName { get; set; }

        [Required, Display(Name = "Last Name")]
        public string LastName { get; set; }

        /// <summary>
        /// Only the 6 to 100 character length is checked here; CreateAsync also applies Identity's
        /// password options.
        /// </summary>
        [Required, StringLength(100, MinimumLength = 6), DataType(DataType.Password), Display(Name = "Password")]
        public string Password { get; set; }

        [DataType(DataType.Password), Display(Name = "Confirm password"), Compare(nameof(Password), ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }
    }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
            return Page();

        var user = new WsmUser { UserName = Input.Email, Email = Input.Email, FirstName = Input.FirstName, LastName = Input.LastName };
        var result = await _userManager.CreateAsync(user, Input.Password);
        if (result.Succeeded)
            return RedirectToPage("./Login");

        // The empty key puts each message in the page's validation summary rather than beside one
        // field.
        foreach (var error in result.Errors)
            ModelState.AddModelError(string.Empty, error.Description);
        return Page();
    }
}
