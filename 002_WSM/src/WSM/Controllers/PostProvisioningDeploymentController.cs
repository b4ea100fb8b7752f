/*
 * Starts a deployment of one post-provisioning profile to a managed instance for the current
 * account, then reports the outcome through TempData. Both success and failure redirect to the
 * profile list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models.Dto;
using Services;

namespace WSM.Controllers
{
    [Authorize]
    public class PostProvisioningDeploymentController : Controller
    {
        private readonly IPostProvisioningDeploymentService _deploy;

        public PostProvisioningDeploymentController(IPostProvisioningDeploymentService deploy)
        {
            _deploy = deploy;
        }

        /// <summary>
        /// Falls back to "default" when the user has no "accountId" claim.
        /// </summary>
        private string CurrentAccountId => User?.FindFirst("accountId")?.Value ?? "default";

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeployToWorkspace(Guid profileId, string managedInstanceId, CancellationToken ct)
        {
            var accountId = CurrentAccountId;

            var req = new DeployProfileRequest
            {
                ProfileId = profileId,
                ManagedInstanceId = managedInstanceId
            };

            var result = await _deploy.DeployProfileToManagedNodeAsync(accountId, req, ct);

            // A missing result payload counts as failure, because the success message needs its
            // RunId.
            if (!result.Success || result.Data is null)
            {
                TempData["Error"] = result.Error ?? "Deployment failed.";
                return RedirectToAction("Index", "PostProvisioningProfile");
            }

            // The run id is shown in the message so that the started deployment can be traced.
            TempData["Success"] = $"Deployment started. RunId={result.Data.RunId}";
            return RedirectToAction("Index", "PostProvisioningProfile");
        }
    }
}
