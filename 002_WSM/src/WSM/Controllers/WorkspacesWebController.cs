/*
 * Serves pages built from IWorkspacesWebService data: a dashboard, portal and user lists, a
 * filtered log report and user editing. Every action needs the WorkspacesWeb navigation permission
 * and passes the configuration check filter, then fills a view model from the injected service.
 * Date ranges default to the seven days up to today when not posted. User edits reload the stored
 * user before overwriting selected fields.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WSM.Configuration;
using Models;
using Models.Dto;
using Models.Filtering;
using Services;
using WSM.Filters;
using X.PagedList.Extensions;
using WSM.ViewModels.WorkspaceWeb;

namespace WSM.Controllers
{
    /// <summary>
    /// The policy name starts with "Permissions", so PermissionPolicyProvider turns it into a
    /// permission requirement.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.WorkspacesWeb")]
    [ServiceFilter(typeof(ConfigurationCheckFilter))]
    public class WorkspacesWebController : Controller
    {
        private readonly IWorkspacesWebService _workspacesWebService;

        public WorkspacesWebController(IWorkspacesWebService workspacesWebService)
        {
            _workspacesWebService = workspacesWebService;
        }

        public async Task<IActionResult> Index(DashboardViewModel model)
        {
            #region Default Parameters

            // With no dates posted, DateTo becomes today at midnight and DateFrom seven days
            // earlier; with only DateTo set to the 10th, DateFrom becomes the 3rd.
            model.DateTo = model.DateTo ?? (DateTime.Now).Date;
            model.DateFrom = model.DateFrom ?? ((DateTime)model.DateTo).Date.AddDays(-7);
            // Page defaults to 1, and any posted PageSize is overwritten with 25.
            model.Page = model.Page ?? 1;
            model.PageSize = 25;

            #endregion

            WorkspacesWebLogRequest request = new WorkspacesWebLogRequest
            {
                DateFrom = model.DateFrom,
                DateTo = model.DateTo,
            };

            // The latest logs and the counts ignore the date range; only site visits, sessions and
            // costings use it.
            model.Logs = await _workspacesWebService.GetLatestLogs();
            model.URLVisisted = _workspacesWebService.FetchWorkspaceWebLogSites(request);
            model.Portals = await _workspacesWebService.GetPortals();
            model.UserCount = await _workspacesWebService.UserCount();
            model.PortalCount = await _workspacesWebService.PortalCount();
            model.Sessions = await _workspacesWebService.FetchSessionsPerPortal(request);
            model.ActiveSessionCount = await _workspacesWebService.ActiveSessionCount();
            // The casts cannot fail because both dates were defaulted above.
            model.WorkspacesWebCostings = await _workspacesWebService.FetchWorkspaceWebSessionData((DateTime)model.DateFrom, (DateTime)model.DateTo, 200);

            return View(model);
        }

        public async Task<IActionResult> Portals()
        {
            PortalsViewModel model = new PortalsViewModel
            {
                Portals = await _workspacesWebService.GetPortals()
            };

            return View(model);
        }

        public async Task<IActionResult> Users()
        {
            UsersViewModel model = new UsersViewModel
            {
                Users = await _workspacesWebService.GetUsers()
            };

            return View(model);
        }

        /// <summary>
        /// Unlike Index, this sets no paging defaults and passes the user's active, user, portal
        /// and event filters to the log query.
        /// </summary>
        public async Task<IActionResult> LogReport(DashboardViewModel model)
        {
            #region Default Parameters

            model.DateTo = model.DateTo ?? (DateTime.Now).Date;
            model.DateFrom = model.DateFrom ?? ((DateTime)model.DateTo).Date.AddDays(-7);

            #endregion

            WorkspacesWebLogRequest request = new WorkspacesWebLogRequest
            {
                DateFrom = model.DateFrom,
                DateTo = model.DateTo,
                IsActive = model.IsActive,
                UserId = model.UserId,
                PortalId = model.PortalId,
                EventType = model.EventType
            };

            model.Logs = await _workspacesWebService.FetchWorkspaceWebLogs(request);
            model.Portals = await _workspacesWebService.GetPortals();
            model.Users = await _workspacesWebService.GetUsers();

            return View(model);
        }


        [HttpGet]
        public async Task<IActionResult> EditUser(int id)
        {
            WorkspacesWebUser user = await _workspacesWebService.GetUser(id);

            EditUserViewModel model = new EditUserViewModel();
            model.CopyProperties(user);

            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> EditUser(EditUserViewModel model)
        {
            // The user is reloaded so fields the form does not carry keep their stored values;
            // posted text is trimmed, and null stays null.
            WorkspacesWebUser user = await _workspacesWebService.GetUser(model.Id);
            user.Firstname = model.Firstname?.Trim();
            user.Surname = model.Surname?.Trim();
            user.Country = model.Country?.Trim();
            user.Function = model.Function?.Trim();
            user.ChargeCode = model.ChargeCode?.Trim();
            user.BillingContact = model.BillingContact?.Trim();
            user.SecondaryContact = model.SecondaryContact?.Trim();
            user.Firm = model.Firm?.Trim();

            await _workspacesWebService.UpdateUser(user);
            // Redirecting after the post sends the browser to the user list, so a refresh does not
            // resubmit the edit.
            return RedirectToAction("Users");
        }
    }
}
