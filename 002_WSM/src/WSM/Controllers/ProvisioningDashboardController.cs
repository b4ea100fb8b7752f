/*
 * Serves the provisioning dashboard: Index renders the full dashboard model, and Details returns a
 * single workspace as the "_Details" partial. Access needs the Workspaces navigation policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models.Dto.ProvisioningDashboard;
using Services;
using WSM.Filters;

namespace WSM.Controllers;

[Authorize(Policy = "Permissions.Navigation.Workspaces")]
[ServiceFilter(typeof(WSM.Filters.ConfigurationCheckFilter))]
public sealed class ProvisioningDashboardController : Controller
{
    private readonly IProvisioningDashboardService _dashboardService;

    public ProvisioningDashboardController(
        IProvisioningDashboardService dashboardService)
    {
        _dashboardService = dashboardService;
    }

    [HttpGet]
    public async Task<IActionResult> Index(
        CancellationToken cancellationToken)
    {
        ProvisioningDashboardVm model = await _dashboardService.GetDashboardAsync(
            cancellationToken);

        return View(model);
    }

    /// <summary>
    /// Returns only a partial view meant to be embedded in the dashboard page, or 404 when no
    /// workspace has that id.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Details(
        int id,
        CancellationToken cancellationToken)
    {
        ProvisioningWorkspaceVm? workspace =
            await _dashboardService.GetWorkspaceAsync(
                id,
                cancellationToken);

        return workspace is null
            ? NotFound()
            : PartialView("_Details", workspace);
    }
}
