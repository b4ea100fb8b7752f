using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace WSM.Areas.Identity.Pages.Account;

/// <summary>Signs the user out on POST (the layout's sign-out form); GET shows the button.</summary>
[AllowAnonymous]
public class LogoutModel : PageModel
{
    private readonly SignInManager<WsmUser> _signInManager;

    public LogoutModel(SignInManager<WsmUser> signInManager) => _signInManager = signInManager;

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        await _signInManager.SignOutAsync();
        return RedirectToPage("./Login");
    }
}
