/*
 * GET takes the reset code from the query and puts it into Input, so the form posts it back. POST
 * validates the form, looks up the user by e-mail, decodes the code and lets UserManager check it
 * and set the new password. Any failure shows the form again with its messages, and Done marks a
 * completed request.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;

namespace WSM.Areas.Identity.Pages.Account;

/// <summary>
/// The page a reset e-mail links to (UserController.ResetUserPassword): the code arrives
/// Base64Url-encoded in the query and is decoded before UserManager checks it.
/// </summary>
[AllowAnonymous]
public class ResetPasswordModel : PageModel
{
    private readonly UserManager<WsmUser> _userManager;

    public ResetPasswordModel(UserManager<WsmUser> userManager) => _userManager = userManager;

    [BindProperty]
    public InputModel Input { get; set; } = new();

    /// <summary>
    /// Set only at the end of a POST that met no error, which includes an address with no account.
    /// </summary>
    public bool Done { get; private set; }

    public class InputModel
    {
        [Required, EmailAddress, Display(Name = "Email")]
        public string Email { get; set; }

        [Required, StringLength(100, MinimumLength = 6), DataType(DataType.Password), Display(Name = "Password")]
        public string Password { get; set; }

        [DataType(DataType.Password), Display(Name = "Confirm password"), Compare(nameof(Password), ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }

        [Required]
        public string Code { get; set; }
    }

    public IActionResult OnGet(string code = null)
    {
        // A request without a code gets a 400 answer before the form is ever shown.
        if (code == null)
            return BadRequest("A code must be supplied for password reset.");
        Input.Code = code;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
            return Page();

        var user = await _userManager.FindByEmailAsync(Input.Email);
        if (user != null)
        {
            string token;
            try
            {
                // Base64UrlDecode throws FormatException on malformed text, and that is the only
                // exception caught here; the decoded bytes are read as UTF-8 to rebuild the token
                // string.
                token = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(Input.Code));
            }
            catch (FormatException)
            {
                ModelState.AddModelError(string.Empty, "Invalid token.");
                return Page();
            }
            // A token issued for a different user, or a password that the Identity validators
            // reject, comes back here as errors.
            var result = await _userManager.ResetPasswordAsync(user, token, Input.Password);
            if (!result.Succeeded)
            {
                foreach (var error in result.Errors)
                    ModelState.AddModelError(string.Empty, error.Description);
                return Page();
            }
        }
        // An unknown address gets the same answer, so the page does not reveal which accounts exist.
        Done = true;
        return Page();
    }
}
