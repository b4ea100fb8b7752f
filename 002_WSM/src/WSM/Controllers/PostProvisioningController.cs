/*
 * Manages post-provisioning installer packages, scoped to the account id taken from the user's
 * "accountId" claim. Index lists the packages, and the Create and Edit GET actions both render the
 * "Edit" view. The POST actions convert the view model to a DTO with ToDto and call the service;
 * on a failure they show the view again with the service error. The DTO carries the installer type
 * and detect mode as strings, which are parsed back into the view enums ignoring case.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models.Dto;
using Services;

namespace WSM.Controllers
{
    [Authorize]
    public class PostProvisioningController : Controller
    {
        private readonly IPostProvisioningPackageService _service;

        public PostProvisioningController(IPostProvisioningPackageService service)
        {
            _service = service;
        }

        /// <summary>
        /// When the claim is missing, this falls back to "default", so all users without the claim
        /// share that account's packages.
        /// </summary>
        private string CurrentAccountId =>
            User?.FindFirst("accountId")?.Value ?? "default";

        [HttpGet]
        public async Task<IActionResult> Index(CancellationToken ct)
        {
            var accountId = CurrentAccountId;

            var packages = await _service.GetPackagesAsync(accountId, ct);

            var vm = new PostProvisioningPackageIndexVm
            {
                AccountId = accountId,
                Packages = packages.Select(p => new PostProvisioningPackageListItemVm
                {
                    Id = p.Id,
                    Name = p.Name,
                    Version = p.Version,
                    InstallerType = Enum.Parse<InstallerTypeVm>(p.InstallerType, ignoreCase: true),
                    DetectMode = Enum.Parse<DetectModeVm>(p.DetectMode, ignoreCase: true),
                    IsEnabled = p.IsEnabled,
                    UpdatedUtc = p.UpdatedUtc
                }).ToList()
            };

            return View(vm);
        }

        /// <summary>
        /// New packages default to an EXE installer with "/S", MSI args "/norestart", file-path
        /// detection and enabled; they reuse the "Edit" view.
        /// </summary>
        [HttpGet]
        public IActionResult Create()
        {
            var vm = new PostProvisioningPackageEditVm
            {
                InstallerType = InstallerTypeVm.EXE,
                SilentArgs = "/S",
                MsiArgs = "/norestart",
                DetectMode = DetectModeVm.FilePath,
                IsEnabled = true
            };

            return View("Edit", vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(PostProvisioningPackageEditVm vm, CancellationToken ct)
        {
            // An invalid form is shown again without calling the service.
            if (!ModelState.IsValid)
                return View("Edit", vm);

            var accountId = CurrentAccountId;

            var dto = ToDto(accountId, vm, id: null);

            var result = await _service.CreatePackageAsync(accountId, dto, ct);
            if (!result.Success)
            {
                // The service error, or a fallback message, is added as a model-level error for
                // the validation summary.
                ModelState.AddModelError(string.Empty, result.Error ?? "Failed to create package.");
                return View("Edit", vm);
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpGet]
        public async Task<IActionResult> Edit(Guid id, CancellationToken ct)
        {
            var accountId = CurrentAccountId;

            var result = await _service.GetPackageAsync(accountId, id, ct);
            // Both a failed lookup and an empty result give 404.
            if (!result.Success || result.Data is null)
                return NotFound();

            var vm = ToVm(result.Data);
            return View(vm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(PostProvisioningPackageEditVm vm, CancellationToken ct)
        {
            // The Id is checked first, giving 400 before any validation, because without it the
            // update has no target.
            if (!vm.Id.HasValue)
                return BadRequest("Missing package Id.");

            if (!ModelState.IsValid)
                return View(vm);

            var accountId = CurrentAccountId;

            var dto = ToDto(accountId, vm, id: vm.Id.Value);

            var result = await _service.UpdatePackageAsync(accountId, dto, ct);
            if (!result.Success)
            {
                ModelState.AddModelError(string.Empty, result.Error ?? "Failed to update package.");
                return View(vm);
            }

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// The enums are stored by name via ToString, and a null id becomes Guid.Empty for new
        /// packages.
        /// </summary>
        private static PostProvisioningPackageDto ToDto(string accountId, PostProvisioningPackageEditVm vm, Guid? id)
        {
            return new PostProvisioningPackageDto
            {
                Id = id ?? Guid.Empty,
                AccountId = accountId,
                Name = vm.Name,
                Version = vm.Version,
                InstallerType = vm.InstallerType.ToString(),
                BucketName = vm.BucketName,
                ObjectKey = vm.ObjectKey,
                SilentArgs = vm.SilentArgs,
                MsiArgs = vm.MsiArgs,
                DetectMode = vm.DetectMode.ToString(),
                DetectFilePath = vm.DetectFilePath,
                DetectMsiProductCode = vm.DetectMsiProductCode,
                DetectRegPath = vm.DetectRegPath,
                DetectRegName = vm.DetectRegName,
                DetectRegExpected = vm.DetectRegExpected,
                ExpectedSha256 = vm.ExpectedSha256,
                IsEnabled = vm.IsEnabled
            };
        }

        /// <summary>
        /// Null SilentArgs or MsiArgs fall back to the same "/S" and "/norestart" defaults used by
        /// Create.
        /// </summary>
        private static PostProvisioningPackageEditVm ToVm(PostProvisioningPackageDto dto)
        {
            return new PostProvisioningPackageEditVm
            {
                Id = dto.Id,
                Name = dto.Name,
                Version = dto.Version,
                InstallerType = Enum.Parse<InstallerTypeVm>(dto.InstallerType, ignoreCase: true),
                BucketName = dto.BucketName,
                ObjectKey = dto.ObjectKey,
                SilentArgs = dto.SilentArgs ?? "/S",
                MsiArgs = dto.MsiArgs ?? "/norestart",
                DetectMode = Enum.Parse<DetectModeVm>(dto.DetectMode, ignoreCase: true),
                DetectFilePath = dto.DetectFilePath,
                DetectMsiProductCode = dto.DetectMsiProductCode,
                DetectRegPath = dto.DetectRegPath,
                DetectRegName = dto.DetectRegName,
                DetectRegExpected = dto.DetectRegExpected,
                ExpectedSha256 = dto.ExpectedSha256,
                IsEnabled = dto.IsEnabled
            };
        }
    }
}
