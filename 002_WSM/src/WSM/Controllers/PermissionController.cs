/*
 * An ASP.NET Core MVC controller for viewing and editing a role's permission claims, its account,
 * region and directory claims, and its mappings to AD groups. Index calls GetPermissions, which
 * marks each known permission as selected when the role already holds a claim with the same value,
 * then sorts those permissions into groups for the view. Each POST action looks up what it needs
 * and hands the claim or mapping change to ClaimsHelper or UserRoleService. Update replaces all of
 * the role's "Permission"-type claims with the ones selected in the form.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Authentication;
using WSM.Helpers;
using Services;
using Services.AmazonWsm;
using System.Security.Claims;

namespace WSM.Controllers
{
	[Authorize(Policy = "Permissions.Navigation.Security")]
	public class PermissionController : Controller
	{
		private readonly RoleManager<WsmRole> _roleManager;
		private PermissionResponse _model;
		private readonly UserRoleService _userRoleService;
		private IResourcesService _resourcesService;
		private IAmazonCoreService _amazonCoreService;
		/// <summary>
		/// Filled by Index: one key per permission group, plus an "All Permissions" key that holds
		/// the full list.
		/// </summary>
		private Dictionary<string, List<RoleClaimResponse>> GroupedRoleClaims { get; } = new();
		private RoleClaimResponse _roleClaims = new();
		private RoleClaimResponse _selectedItem = new();

		public PermissionController(RoleManager<WsmRole> roleManager, UserRoleService userRoleService, IResourcesService resourcesService, IAmazonCoreService amazonCoreService)
		{
			_roleManager = roleManager;
			_resourcesService = resourcesService;
			_amazonCoreService = amazonCoreService;
			_userRoleService = userRoleService;
		}

		public async Task<ActionResult> Index(Guid roleId)
		{
            var model = new PermissionResponse();
            var allPermissions = await GetPermissions(roleId.ToString());
            var role = await _roleManager.FindByIdAsync(roleId.ToString());
            if (role == null)
            {
                return NotFound();
            }

            model.RoleId = roleId;

            // The model holds a reference to this dictionary, so groups added below still appear
            // in the model.
            allPermissions.GroupedRoleClaims = GroupedRoleClaims;
			_model = allPermissions;
			GroupedRoleClaims.Add("All Permissions", _model.RoleClaims);
			foreach (RoleClaimResponse item in _model.RoleClaims)
			{
				// A SuperAdmin role shows every permission as selected, whatever claims it
				// actually holds.
				if (role.Name == "SuperAdmin")
				{
					item.Selected = true;
				}

				// For example, items in groups A, A and B produce A with two entries and B with
				// one.
				if (GroupedRoleClaims.ContainsKey(item.Group))
				{
					GroupedRoleClaims[item.Group].Add(item);
				}
				else
				{
					GroupedRoleClaims.Add(item.Group, new(){item});
				}
			}
			if (_model != null)
			{
				ViewData["Description"] = string.Format("Manage {0} {1}'s Permissions", _model.RoleId, _model.RoleName);
			}
			else
			{
				ViewData["Description"] = "No Permissions Found";
			}

			// The view receives the model built by GetPermissions, whose RoleId comes from the
			// role's Id.
			model = allPermissions;


			model.AdGroups = await _userRoleService.GetAdGroups();
			model.MappedGroups = await _userRoleService.GetRoleMappings(role.Id);

			return View(model);
		}
		/// <summary>
		/// Returns null only when the role exists but its claim list is null. When the role is not
		/// found, it returns every permission unselected and with no role data.
		/// </summary>
		private async Task<PermissionResponse> GetPermissions(string roleId)
		{
			var model = new PermissionResponse();
			var allPermissions = GetAllPermissions();
			var role = await _roleManager.FindByIdAsync(roleId);

			if (role != null)
			{
				model.RoleId = role.Id;
				model.RoleName = role.Name;
				model.Accounts = await _amazonCoreService.GetAccounts();
				model.Regions = await _resourcesService.GetRegions();
				model.Directories = await _resourcesService.GetDirectories(false);

				var roleClaimsResult = await _roleManager.GetClaimsAsync(role);

				model.AllRoleClaims = roleClaimsResult;

				if (roleClaimsResult != null)
				{
					var roleClaims = roleClaimsResult.ToList();
					var allClaimValues = allPermissions.Select(a => a.Value).ToList();
					var roleClaimValues = roleClaims.Select(a => a.Value).ToList();

					// Intersect yields the distinct values present in both lists: known {P1, P2,
					// P3} and role {P2, X} give {P2}.
					var authorizedClaims = allClaimValues.Intersect(roleClaimValues).ToList();

					foreach (var permission in allPermissions)
					{
						if (authorizedClaims.Any(a => a == permission.Value))
						{
							permission.Selected = true;
							var role2 = roleClaims.SingleOrDefault(a => a.Value == permission.Value);
						}

						// RoleId is set on every permission, but only on the path where the role's
						// claims were loaded.
						permission.RoleId = roleId;
					}
				}
				else
				{
					return null;
				}
			}

			model.RoleClaims = allPermissions;
			return model;
		}

		private List<RoleClaimResponse> GetAllPermissions()
		{
			var allPermissions = new List<RoleClaimResponse>();

			// ClaimsHelper fills the list passed to it in place.
			ClaimsHelper.GetAllPermissions(allPermissions);
			return allPermissions;
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
        public async Task AddAccount(string roleId, string account)
        {
			// None of these claim actions returns content. The role found by id is passed on
			// unchecked, so an unknown id reaches ClaimsHelper as null.
			var role = await _roleManager.FindByIdAsync(roleId);
			await ClaimsHelper.AddAccountClaim(_roleManager, role, account);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task AddRegion(string roleId, string region)
		{
			var role = await _roleManager.FindByIdAsync(roleId);
			await ClaimsHelper.AddRegionClaim(_roleManager, role, region);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task AddDirectory(string roleId, string directoryId)
		{
			var role = await _roleManager.FindByIdAsync(roleId);
			await ClaimsHelper.AddDirectoryClaim(_roleManager, role, directoryId);
		}
		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task RemoveAccount(string roleId, string account)
		{
			var role = await _roleManager.FindByIdAsync(roleId);
			await ClaimsHelper.RemoveAccountClaim(_roleManager, role, account);
		}
		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task RemoveRegion(string roleId, string region)
		{
			var role = await _roleManager.FindByIdAsync(roleId);
			await ClaimsHelper.RemoveRegionClaim(_roleManager, role, region);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task RemoveDirectory(string roleId, string directoryId)
		{
			var role = await _roleManager.FindByIdAsync(roleId);
			await ClaimsHelper.RemoveDirectoryClaim(_roleManager, role, directoryId);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task AddMapping(int adGroupid, string roleId)
		{
			// Guid.Parse throws a FormatException if roleId is not a valid GUID.
			var map = new ActiveDirectoryGroupRoleMapping()
			{ ActiveDirectoryGroupId = adGroupid, WsmRoleId = Guid.Parse(roleId) };

			await _userRoleService.AddRoleMapping(map);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task RemoveMapping(int adGroupId, string roleId)
		{
			await _userRoleService.RemoveRoleMapping(adGroupId, Guid.Parse(roleId));
		}
		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> Update(PermissionResponse model)
		{
			// Every "Permission" claim is removed and only the selected ones are added back, so
			// any permission left unchecked or not posted ends up revoked. Claims of other types
			// are not touched.
			if (model.RoleClaims != null)
			{
				var role = await _roleManager.FindByIdAsync(model.RoleId.ToString());
				var claims = await _roleManager.GetClaimsAsync(role);
				foreach (var claim in claims.Where(x => x.Type == "Permission"))
				{
					// Each removal and each later addition is a separate store call, so a failure
					// partway through leaves the role with only some of its permissions.
					await _roleManager.RemoveClaimAsync(role, claim);
				}

				var selectedClaims = model.RoleClaims.Where(a => a.Selected).ToList();
				foreach (var item in selectedClaims)
				{
					await ClaimsHelper.AddPermissionClaim(_roleManager, role, item.Value);
				}

				TempData["Status"] = $"Permissions updated for {role.Name}";
				return RedirectToAction("Index", "Role");
			}

			// When no permission list was bound, the user is sent back to the same role's Index
			// page with this message.
			TempData["Status"] = $"Could not save the permissions for {model.RoleName}";
			return RedirectToAction("Index", new { roleId = model.RoleId });
		}
	}
}
