/*
 * Admin-only status pages, each also passing through ConfigurationCheckFilter. Index lists the
 * account regions and directory regions, and each region's health check loads as its own partial
 * view. ApiQueues and ApiQueuesJson take one snapshot from every registered queue monitor, sort
 * the snapshots by name and add totals, rendering the result as a view or as JSON.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;

using Services;

using Microsoft.AspNetCore.Mvc;

using WSM.ViewModels.Status;

using Models.Dto;

using Models.Status;

using WSM.Filters;
using Models.Dto.ApiQueue;

namespace WSM.Controllers
{
    /// <summary>
    /// The filter is resolved from dependency injection, so ConfigurationCheckFilter must be
    /// registered as a service.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.Admin")]
    [ServiceFilter(typeof(ConfigurationCheckFilter))]
    public class StatusController : WsmController
    {
        private readonly IStatusService _statusService;
        private readonly IEnumerable<IQueueMonitor> _queueMonitors;

        public StatusController(
            IStatusService statusService
            ,IEnumerable<IQueueMonitor> queueMonitors
            ,IServiceBundle serviceBundle) : base(serviceBundle)
        {
            _statusService = statusService;
            _queueMonitors = queueMonitors;
        }

        // GET: Status
        public async Task<IActionResult> Index()
        {
            
            // The two region lists are awaited one after the other, not in parallel.
            StatusIndexViewModel model = new StatusIndexViewModel
            {
                AccountRegions = await _statusService.GetAccountRegions(),
                DirectionRegions = await _statusService.GetDirectoryRegions()
            };

            return View(model);
        }

        public async Task<IActionResult> AccountRegionStatus(string account, string region)
        {
            AccountRegionStatusViewModel model = new AccountRegionStatusViewModel();
            model.Account = account;
            model.Region = region;
            model.Statuses = await _statusService.AccountRegionCheck(account, region);
            return PartialView(model);
        }

        public async Task<IActionResult> DirectoryRegionStatus(string account, string region, string directoryId, string directoryName)
        {
            DirectoryRegionStatusViewModel model = new DirectoryRegionStatusViewModel();
            model.Account = account;
            model.Region = region;
            model.DirectoryId = directoryId;
            model.DirectoryName = directoryName;
            model.Status = await _statusService.DirectoryRegionCheck(account, region, directoryId, directoryName);
            return PartialView(model);
        }

        [HttpGet]
        public IActionResult ApiQueues()
        {
            // GetSnapshot is called once per monitor per request. The totals are summed from this
            // same list, so they always match the per-queue rows.
            var queues = _queueMonitors
                .Select(x => x.GetSnapshot())
                .OrderBy(x => x.Name)
                .ToList();

            // For example, queues with QueuedCount 3 and 5 give TotalQueuedCount 8. With no
            // monitors registered, every total is 0 and Queues is empty.
            var model = new ApiQueueMonitorDto
            {
                GeneratedAt = DateTime.Now,
                TotalQueuedCount = queues.Sum(x => x.QueuedCount),
                TotalProcessingCount = queues.Sum(x => x.ProcessingCount),
                TotalEnqueued = queues.Sum(x => x.TotalEnqueued),
                TotalProcessed = queues.Sum(x => x.TotalProcessed),
                TotalFailed = queues.Sum(x => x.TotalFailed),
                Queues = queues
            };

            return View(model);
        }

        [HttpGet]
        public IActionResult ApiQueuesJson()
        {
            // Builds the same aggregation as ApiQueues and returns it as JSON instead of a view.
            var queues = _queueMonitors
                .Select(x => x.GetSnapshot())
                .OrderBy(x => x.Name)
                .ToList();

            var model = new ApiQueueMonitorDto
            {
                GeneratedAt = DateTime.Now,
                TotalQueuedCount = queues.Sum(x => x.QueuedCount),
                TotalProcessingCount = queues.Sum(x => x.ProcessingCount),
                TotalEnqueued = queues.Sum(x => x.TotalEnqueued),
                TotalProcessed = queues.Sum(x => x.TotalProcessed),
                TotalFailed = queues.Sum(x => x.TotalFailed),
                Queues = queues
            };

            return Json(model);
        }
    }
}
