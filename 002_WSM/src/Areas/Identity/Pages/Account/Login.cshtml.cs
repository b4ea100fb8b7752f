using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace WSM.Areas.Identity.Pages.Account;

/// <summary>
/// Signs the user in through IUnifiedLoginService: a name with "@" is checked against the portal's
/// own accounts, a directory name against Active Directory. The service sets the sign-in cookie.
/// </summary>
[AllowAnonymous]
public class LoginModel : PageModel
{
    private readonly IUnifiedLoginService _loginService;

    public LoginModel(IUnifiedLoginService loginService) => _loginService = loginService;

    [BindProperty]
    public InputModel Input { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public string ReturnUrl { get; set; }

    public class InputModel
    {
        [Required, Display(Name = "Username")]
        public string Username { get; set; }

        [Required, DataType(DataType.Password), Display(Name = "Password")]
        public string Password { get; set; }
    }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
            return Page();

        var result = await _loginService.SignInAsync(Input.Username, Input.Password);
        if (result.Succeeded)
            return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : "/");

        ModelState.AddModelError(string.Empty, result.IsLockedOut ? "This account is locked out; try again later." : "Invalid login attempt.");
        return Page();
    }
}
