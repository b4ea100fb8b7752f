/*
 * Lists and creates post-provisioning profiles for the account in the user's "accountId" claim,
 * with "default" as the fallback. Create lets the user pick packages from a list built by
 * PopulatePackagesAsync. The package options are not posted back with the form, so that list is
 * rebuilt whenever the form is shown again. The new profile is saved through CreateProfileAsync,
 * and a success message goes to the list page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Models.Dto;
using Services;

namespace WSM.Controllers
{
    [Authorize]
    public class PostProvisioningProfileController : Controller
    {
        private readonly IPostProvisioningProfileService _profiles;

        public PostProvisioningProfileController(IPostProvisioningProfileService profiles)
        {
            _profiles = profiles;
        }

        private string CurrentAccountId => User?.FindFirst("accountId")?.Value ?? "default";

        [HttpGet]
        public async Task<IActionResult> Index(CancellationToken ct)
        {
            var accountId = CurrentAccountId;

            var list = await _profiles.GetProfilesAsync(accountId, ct);

            var vm = new PostProvisioningProfileListDto
            {
                Profiles = list.Select(x => new PostProvisioningProfileListItemDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    IsEnabled = x.IsEnabled,
                    PackageCount = x.PackageCount,
                    UpdatedUtc = x.UpdatedUtc
                }).ToList()
            };

            return View(vm);
        }

        /// <summary>
        /// The view model starts empty, so no package is preselected.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Create(CancellationToken ct)
        {
            var vm = new PostProvisioningProfileEditDto();
            await PopulatePackagesAsync(vm, ct);
            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(PostProvisioningProfileEditDto vm, CancellationToken ct)
        {
            // The form is shown again with its options rebuilt, since the posted model has no
            // PackageOptions.
            if (!ModelState.IsValid)
            {
                await PopulatePackagesAsync(vm, ct);
                return View(vm);
            }

            var req = new CreateProfileRequest
            {
                Name = vm.Name,
                Description = vm.Description,
                IsEnabled = vm.IsEnabled,
                PackageIds = vm.SelectedPackageIds
            };

            var result = await _profiles.CreateProfileAsync(CurrentAccountId, req, ct);
            if (!result.Success)
            {
                // An empty key makes this a model-level error rather than one tied to a field.
                ModelState.AddModelError("", result.Error ?? "Failed to create profile.");
                await PopulatePackagesAsync(vm, ct);
                return View(vm);
            }

            TempData["Success"] = "Profile created.";
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Turns the account's packages into select options, marking those whose Id is already in
        /// SelectedPackageIds. For example, if the ids A and C are selected from packages A, B and
        /// C, options A and C are rendered as chosen. It expects SelectedPackageIds to be non-null.
        /// </summary>
        private async Task PopulatePackagesAsync(PostProvisioningProfileEditDto vm, CancellationToken ct)
        {
            var pkgs = await _profiles.GetPackagesForPickerAsync(CurrentAccountId, ct);

            vm.PackageOptions = pkgs
                .Select(x => new SelectListItem
                {
                    Value = x.Id.ToString(),
                    Text = x.Name,
                    Selected = vm.SelectedPackageIds.Contains(x.Id)
                })
                .ToList();
        }
    }
}
