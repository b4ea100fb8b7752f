/*
 * Lets only SuperAdmin users list every role and add new roles by name. Index loads the whole
 * Roles set into a list for the view. AddRole creates a role and then redirects back to Index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Models;

namespace WSM.Controllers
{
    [Authorize(Roles = "SuperAdmin")]
    public class RoleManagerController : Controller
    {
        private readonly RoleManager<WsmRole> _roleManager;

        public RoleManagerController(RoleManager<WsmRole> roleManager)
        {
            _roleManager = roleManager;
        }

        public async Task<IActionResult> Index()
        {
            var roles = await _roleManager.Roles.ToListAsync();
            return View(roles);
        }
        [HttpPost]
        public async Task<IActionResult> AddRole(string roleName)
        {
            // A missing name skips creation but still redirects, so the post simply reloads the
            // list.
            if (roleName != null)
            {
                // Trimming means a name padded with spaces is stored without the padding.
                await _roleManager.CreateAsync(new WsmRole(roleName.Trim()));
            }
            return RedirectToAction("Index");
        }
    }
}
