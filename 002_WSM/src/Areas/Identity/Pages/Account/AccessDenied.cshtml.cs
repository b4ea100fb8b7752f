/*
 * Target of the cookie's AccessDeniedPath; open to anyone and renders no data.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace WSM.Areas.Identity.Pages.Account;

[AllowAnonymous]
public class AccessDeniedModel : PageModel
{
    public void OnGet()
    {
    }
}
