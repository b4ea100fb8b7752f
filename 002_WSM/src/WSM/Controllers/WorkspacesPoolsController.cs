/*
 * Serves the pooled-workspace pages: the monthly dashboard, per-pool session usage, live sessions,
 * process and instance graphs, pool user editing, pool logs and CSV log export. Each action asks
 * the pooled-workspace service for its data, sometimes adds settings from the configuration
 * service, and packs the results into a view model for a full view or a partial view. Raw
 * per-sample stats go through the private AggregateStatData helper, which builds per-day minimum
 * and maximum series for the graph partials. Actions share no state beyond the injected services,
 * so they can be called in any order.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using Models.Pools;
using WSM.Filters;
using WSM.Helpers;
using WSM.ViewModels.Workspaces;
using WSM.ViewModels.WorkspacesPools;
using Services;
using Utilities;
using WSM.ViewModels.WorkspacePool;

namespace WSM.Controllers;

using Microsoft.AspNetCore.Authorization;

/// <summary>
/// This policy and the configuration filter apply to every action in the controller.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.WorkspacesPools")]
[ServiceFilter(typeof(ConfigurationCheckFilter))]
public class WorkspacesPoolsController : WsmController
{
    private IWorkspacesPooledService _workspacesPooledService;
    private IConfigurationService _configurationService;
    private IActiveDirectoryService _activeDirectoryService;

    public WorkspacesPoolsController(
        IWorkspacesPooledService workspacesPooledService, 
        IServiceBundle serviceBundle,
        IActiveDirectoryService activeDirectoryService) : base(serviceBundle)
    {
        _workspacesPooledService = workspacesPooledService;
        // The configuration service comes from the shared service bundle that is also handed to
        // the base controller, not from a constructor parameter of its own.
        _configurationService = serviceBundle.ConfigurationService;
        _activeDirectoryService = activeDirectoryService;
    }
    
    public async Task<IActionResult> Index([FromQuery] DateTime? date, int? count = 80)
    {
        // Without a date the dashboard shows the current month: a request made on the 17th
        // resolves to the 1st of that month. Only the year and month are used after this.
        var modelDate = date ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        var year = modelDate.Year;
        var month = modelDate.Month;
        
        var configuration = await _configurationService.GetConfiguration();
        var overview = await _workspacesPooledService.GetPools(year, month);
        var logs = await _workspacesPooledService.GetSessionLogs(10);
        // The history length comes from count, which defaults to 80 when the query omits it. The
        // cast needs a value, so if count is bound to null the cast throws.
        var history = await _workspacesPooledService.GetLatestPoolHistory((int)count );
        
        var alerts = await _workspacesPooledService.GetWorkSpacePoolsAlerts();

        var model = new DashboardViewModel()
        {
            Date = modelDate,
            CurrentData = overview,
            DiscountPercentage = configuration.DiscountPercent,
            SessionLogs = logs,
            PoolHistory = history,
            PoolAlerts = alerts

        };
        // Renders the view named "IndexFancy" rather than the default view named after the action.
        return View("IndexFancy", model);
    }

    public async Task<IActionResult> PoolAlerts(int id)
    {
        var pool = await _workspacesPooledService.GetPool(id);

        // The alerts call takes no pool id, so the model carries whatever alert list the service
        // returns, next to the single pool loaded by id.
        var model = new PoolAlertsViewModel
        {
            Pool = pool,
            Alerts = await _workspacesPooledService.GetWorkSpacePoolsAlerts()
        };
        
        return View(model);
    }
    
    public async Task<IActionResult> SessionUsage(int id, DateTime? date)
    {
        // Same month default as Index: a missing date becomes the first day of the current month.
        var modelDate = date ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        
        var year = modelDate.Year;
        var month = modelDate.Month;

        // Only DiscountPercent is projected into the new PortalConfiguration. Every other property
        // keeps its default, so this object must not be used as a full configuration.
        var configuration = await _configurationService.GetConfigurationProperties(cfg => new PortalConfiguration
        {
            DiscountPercent = cfg.DiscountPercent
        });

        var customSettings = await _configurationService.GetCustomSettings();

        var pool = await _workspacesPooledService.GetPool(id, year, month);
        
        var firstDayOfMonth = new DateTime(modelDate.Year, modelDate.Month, 1);
        // The upper bound is midnight at the start of the last day, not the end of it. For
        // example, February of a leap year gives the 29th at 00:00.
        var lastDayOfMonth = new DateTime(modelDate.Year, modelDate.Month, DateTime.DaysInMonth(modelDate.Year, modelDate.Month));

        
        var history = await _workspacesPooledService.GetPoolHistory(id, firstDayOfMonth, lastDayOfMonth);
        var calculation = new StoppedInstanceCalculation();
        // The month's history is turned into stopped-instance hours per day for the view. The
        // detailed usage and latest-month history below are fetched independently for the same
        // pool and month.
        var hours = calculation.CalculateStoppedInstanceHoursPerDay(history);
        
        var poolUsage = await _workspacesPooledService.GetDetailedPoolUsageAsync(id, year, month);
        var poolHistory = await _workspacesPooledService.GetLatestMonthPoolHistory(id, year, month);
        
        var model = new SessionUsageViewModel
        {
            Date = modelDate,
            Id = id,
            PoolUsage = poolUsage,
            Pool = pool,
            DiscountPercentage = configuration.DiscountPercent,
            CustomSettings = customSettings,
            StoppedInstanceHours = hours,
            PoolHistory = poolHistory
        };
        return View(model);
    }
    
    
    public async Task<IActionResult> ViewWorkspacesPool(string id, string account, string region)
    {
        // This overload takes the string pool identifier, unlike the int-keyed lookups used by the
        // month-based actions. The account and region go only to the session query.
        var workSpacePool = await _workspacesPooledService.GetPool(id);
        
        var sessions = await _workspacesPooledService.GetPoolSessions(id, account, region);
        
        var model = new SessionsViewModel
        {
            Account = account,
            Region = region,
            PoolId = id,
            WorkSpacePool = workSpacePool,
            Sessions = sessions,
            HistoricSessionCounts = await _workspacesPooledService.GetSessionPeaks(id, 7),
            PeakSessionUsuageLastYear = await _workspacesPooledService.GetSessionPeaks(id, 365),
            PredictedSessionCounts = await _workspacesPooledService.GetPredictedSessionCounts(id, 7)
        };
        return View(model);
    }
    
    public async Task<IActionResult> ProcessInformation(string instanceId, string userId, DateTime? date)
    {
        // Defaults to today at midnight, so the process list covers a whole calendar day.
        var processDate = date ?? DateTime.Now.Date;

        var model = new ProcessInformationViewModel
        {
            InstanceId = instanceId,
            UserId = userId,
            ProcessDate = processDate,
            Processes = await _workspacesPooledService.GetWorkspaceProcessForDate(instanceId, userId, processDate)
        };
        return PartialView(model);
    }
    
    public async Task<IActionResult> ProcessGraph(string instanceId, string userId, string processName, DateTime? date)
    {
        // Without a date this is a rolling 24-hour window, not a calendar day. Called at 10:30, it
        // starts at 10:30 yesterday, and ProcessDate below shows yesterday's date.
        var from = date ?? DateTime.Now.AddHours(-24);

        var stats = await _workspacesPooledService.GetProcessHistory(instanceId, userId, processName, from);

        var dataSets = AggregateStatData(stats);
        
        var model = new ProcessGraphViewModel
        {
            ProcessName = processName,
            InstanceId = instanceId,
            UserId = userId,
            ProcessDate = from.Date,
            CpuData = dataSets.Where(x => x.Type == "CPU").ToList(),
            MemData = dataSets.Where(x => x.Type == "Memory").ToList()
        };
        
        return PartialView(model);
    }

    /// <summary>
    /// NonAction keeps this public method from being routed as an endpoint. It builds synthetic
    /// session records and stores them through AddPoolSessions.
    /// </summary>
    [NonAction]
    public async Task GenerateSessionData()
    {
        var generator = new PoolSessionGenerator();

        var data = new List<WorkspacePoolSessionInfo>();
        
        data.AddRange(generator.GenerateData(365, 200, new TimeSpan(7,0,0), "s1"));

        await _workspacesPooledService.AddPoolSessions(data);
    }

    [NonAction]
    public async Task CreatePeakSessions(int day)
    {
        // The pool identifier is hard-coded, so peak counts are created only for that one pool,
        // for the given day.
        await _workspacesPooledService.CreatePeakSessionCount("wspool-1q9bhn5au", day);
    }

    
    /// Pool User Control
    public async Task<IActionResult> Users()
    {
        var model = new PoolUsersViewModel()
        {
            Users = await _workspacesPooledService.GetUsers()
        };
        return View(model);
    }
    
    [HttpGet]
    public async Task<IActionResult> EditUser(int id)
    {
        var user = await _workspacesPooledService.GetUser(id);
        var model = new EditUserViewModel();
        // The view model is filled by the CopyProperties helper, with the loaded user as the
        // source.
        model.CopyProperties(user);
        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> EditUser(EditUserViewModel model)
    {
        // The user is reloaded by id and only the editable text fields are copied from the form,
        // each trimmed. A null form value stays null rather than becoming an empty string, and
        // fields not listed here keep their stored values.
        var user = await _workspacesPooledService.GetUser(model.Id);
                user.Firstname = model.Firstname?.Trim();
                user.Surname = model.Surname?.Trim();
                user.Country = model.Country?.Trim();
                user.Function = model.Function?.Trim();
                user.ChargeCode = model.ChargeCode?.Trim();
                user.BillingContact = model.BillingContact?.Trim();
                user.SecondaryContact = model.SecondaryContact?.Trim();
                user.Firm = model.Firm?.Trim();
                await _workspacesPooledService.UpdateUser(user);

        // Redirects to the list after saving, so a browser refresh does not post the form again.
        return RedirectToAction("Users");
    }
    
    public async Task<IActionResult> TestStoppedInstanceHours()
    {
        // Uses a fixed pool and a fixed date range, then passes the raw per-day result straight to
        // the view as its model.
        var history = await _workspacesPooledService.GetPoolHistory(1, new DateTime(2025, 02, 03), new DateTime(2025, 02, 09, 23, 55, 0));
        var calculation = new StoppedInstanceCalculation();
        var hours = calculation.CalculateStoppedInstanceHoursPerDay(history);
        return View(hours);
    }


    public async Task<IActionResult> ViewUsageBlock(DateTime blockTime, int poolId)
    {
        // Loads only the history for the hour block that starts at blockTime, for one pool, and
        // returns it as a partial.
        var history = await _workspacesPooledService.GetHourBlockPoolHistory(blockTime, poolId);

        var model = new ViewUsageBlockViewModel
        {
            PoolHistory = history
        };
        
        return PartialView(model);
    }
        
    public async Task<IActionResult> ViewWorkSpaceByInstance(string instanceId, string userId, DateTime? date = default, bool enableDateChange = false)
    {
        // The date is passed on as given, even when null. Only the displayed SessionDate falls
        // back to today.
        var stats = await _workspacesPooledService.GetInstanceStats(instanceId, userId, date);
        

        var model = new ViewPoolSessionViewModel
        {
            PoolStatistics = stats,
            AggStats = AggregateStatData(stats),
            SessionDate = date ?? DateTime.Now.Date,
            UserId = userId
        };

        // The sample with the highest id counts as the latest one for the free-space figures. With
        // no stats, FreeC and FreeD stay unset.
        var last = stats.OrderByDescending(x => x.id).FirstOrDefault();
        if (last != null)
        {
            // Free space as a percentage, rounded to two places: a total of 200 with 50 available
            // gives 100/200 = 0.5, times 50 = 25.00. A zero total makes the decimal division
            // throw.
            model.FreeC = Math.Round(100/(decimal)last.RootTotal * last.RootAvailable ,2);
            model.FreeD = Math.Round(100/(decimal)last.UserTotal * last.UserAvailable ,2);
        }

        return PartialView(model);
    }
    
    /// <summary>
    /// Groups samples by calendar day of Updatetime. For each day and each of six metrics it emits
    /// up to 20 lowest (Min) and 20 highest (Max) samples, so one day yields at most 6 × 2 × 20 =
    /// 240 entries. If a day has 20 or fewer samples, the Min and Max entries list the same samples
    /// in opposite order.
    /// </summary>
    private List<AggregatedUtilisationData> AggregateStatData(List<Stat> dataPoints)
    {
        var sets = new List<AggregatedUtilisationData>();

        var groupedByDate = dataPoints.GroupBy(d => d.Updatetime.Date);
        var total = 20;

        foreach (var group in groupedByDate)
        {
            var numberToSelect = total;
            // Caps the selection at the day's sample count so the indexed loops below stay in
            // range. A day with 5 samples gives 5 Min and 5 Max entries per metric.
            if (group.Count() < total)
            {
                numberToSelect = group.Count();
            }

            // The ascending and descending lists are sorted separately. Samples with equal values
            // keep their grouped order in both, because LINQ's OrderBy is stable.
            var orderedCpuInUse = group.OrderBy(g => g.ProcessorInUse).ToList();
            var topCpuInUse = group.OrderByDescending(g => g.ProcessorInUse).ToList();

            for (var i = 0; i < numberToSelect; i++)
            {
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderedCpuInUse[i].Updatetime,
                    Utilization = orderedCpuInUse[i].ProcessorInUse,
                    Type = "CPU",
                    Extremum = "Min"
                });
                
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = topCpuInUse[i].Updatetime,
                    Utilization = topCpuInUse[i].ProcessorInUse,
                    Type = "CPU",
                    Extremum = "Max"
                });
                
            }

            var orderedMemoryInUse = group.OrderBy(g => g.MemoryInUse).ToList();
            var topMemoryInUse = group.OrderByDescending(g => g.MemoryInUse).ToList();
            
            for (var i = 0; i < numberToSelect; i++)
            {
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderedMemoryInUse[i].Updatetime,
                    Utilization = orderedMemoryInUse[i].MemoryInUse,
                    Type = "Memory",
                    Extremum = "Min"
                }); 
                
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = topMemoryInUse[i].Updatetime,
                    Utilization = topMemoryInUse[i].MemoryInUse,
                    Type = "Memory",
                    Extremum = "Max"
                });
            }
            
            // Disk Reads
            var orderedDiskReads = group.OrderBy(g => g.DiskReads).ToList();
            var topDiskReads = group.OrderByDescending(g => g.DiskReads).ToList();
            
            for (var i = 0; i < numberToSelect; i++)
            {
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderedDiskReads[i].Updatetime,
                    Utilization = (long)orderedDiskReads[i].DiskReads,
                    Type = "DiskRead",
                    Extremum = "Min"
                }); 
                
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = topDiskReads[i].Updatetime,
                    Utilization = (long)topDiskReads[i].DiskReads,
                    Type = "DiskRead",
                    Extremum = "Max"
                });
            }
            
            // Disk Writes
            var orderedDiskWrites = group.OrderBy(g => g.DiskWrites).ToList();
            var topDiskWrites = group.OrderByDescending(g => g.DiskWrites).ToList();
            
            for (var i = 0; i < numberToSelect; i++)
            {
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderedDiskWrites[i].Updatetime,
                    Utilization = (long)orderedDiskWrites[i].DiskWrites,
                    Type = "DiskWrite",
                    Extremum = "Min"
                }); 
                
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = topDiskWrites[i].Updatetime,
                    Utilization = (long)topDiskWrites[i].DiskWrites,
                    Type = "DiskWrite",
                    Extremum = "Max"
                });
            }
            
            // Network Received
            var orderedNetworkReceived = group.OrderBy(g => g.NetworkReceived).ToList();
            var topNetworkReceived = group.OrderByDescending(g => g.NetworkReceived).ToList();
            
            for (var i = 0; i < numberToSelect; i++)
            {
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderedNetworkReceived[i].Updatetime,
                    Utilization = (long)orderedNetworkReceived[i].NetworkReceived,
                    Type = "NetIn",
                    Extremum = "Min"
                }); 
                
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = topNetworkReceived[i].Updatetime,
                    Utilization = (long)topNetworkReceived[i].NetworkReceived,
                    Type = "NetIn",
                    Extremum = "Max"
                });
            }
            
            // Network Sent
            var orderedNetworkSend = group.OrderBy(g => g.NetworkSent).ToList();
            var topNetworkSent = group.OrderByDescending(g => g.NetworkSent).ToList();
            
            for (var i = 0; i < numberToSelect; i++)
            {
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = orderedNetworkSend[i].Updatetime,
                    Utilization = (long)orderedNetworkSend[i].NetworkSent,
                    Type = "NetOut",
                    Extremum = "Min"
                }); 
                
                sets.Add(new AggregatedUtilisationData
                {
                    Date = group.Key,
                    Timestamp = topNetworkSent[i].Updatetime,
                    Utilization = (long)topNetworkSent[i].NetworkSent,
                    Type = "NetOut",
                    Extremum = "Max"
                });
            }
        }

        // The combined list is sorted by sample time across all days and types, so the points for
        // each series come out in time order. Callers filter by Type afterwards.
        return sets.OrderBy(a => a.Timestamp).ToList();
    }
    
    

    /// View pool logs
    public async Task<IActionResult> ViewPoolLogs(int poolId)
    {
        // The page model holds only the pool; the log rows are fetched separately through
        // JsonWorkspaceLogData.
        var pool = await _workspacesPooledService.GetPool(poolId);
        var model = new ViewPoolLogsViewModel
        {
            PoolId = poolId,
            Pool = pool
        };
        
        return View(model);
    }

    public async Task<IActionResult> JsonWorkspaceLogData(WorkSpacesPoolLogRequest request)
    {
        // The request is model-bound from the incoming call, and its filtering and ordering are
        // carried out by the service. The result is returned unchanged as JSON.
        var result = await _workspacesPooledService.GetFilteredOrderedWorkspacePoolLogList(request);
        
        return Json(result);
    }

    public async Task<IActionResult> GenerateLogExport(int exportDays, int exportPoolId)
    {
        // Only the pool and a start date are set. The start is midnight exportDays days before
        // today, so 7 means from midnight seven days ago with no upper bound.
        var request = new WorkSpacesPoolLogRequest
        {
            Filter = new WorkSpacesPoolLogFilterRequest
            {
                PoolId = exportPoolId,
                DateFrom = DateTime.Today.AddDays(-exportDays)
            }
        };

        // The pool is loaded only to name the file after its PoolId property, not after the
        // numeric exportPoolId.
        var pool = await _workspacesPooledService.GetPool(exportPoolId);

        var data = await _workspacesPooledService.GetWorkspacePoolLogsForExport(request);
        var csvStream = CsvHelper.ConvertToCsvStream(data);

        // The file name is the pool's PoolId followed by the local time, down to the minute, in
        // yyyyMMddHHmm format.
        var fileName = $"{pool.PoolId}-{DateTime.Now:yyyyMMddHHmm}.csv";

        return File(csvStream, "text/csv", fileName);
    }
    
}
