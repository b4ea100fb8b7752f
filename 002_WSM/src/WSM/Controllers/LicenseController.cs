/*
 * Shows the invalid-license page, but redirects to the home page instead whenever the base
 * controller's CheckLicense returns true.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Services;
using WSM.Filters;

namespace WSM.Controllers;

public class LicenseController: WsmController
{
    public LicenseController(IServiceBundle bundle) : base(bundle)
    {

    }
    public async Task<IActionResult> Invalid()
    {
        var result = await CheckLicense();
        if (result)
        {
            return RedirectToAction("Index", "Home");
        }

        return View();

    }
}
