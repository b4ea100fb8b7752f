/*
 * Serves the admin pages that queue bulk workspace rebuilds and starts, count and clear queued
 * rebuilds through Hangfire's job storage, edit directory and workspace reboot schedules, and
 * manage per-directory start schedules. GET actions build view models from the resources service
 * plus either Hangfire's monitoring API or the reboot and start services. POST actions hand the
 * form to a service, then redirect or show the page again. Queued jobs are found by matching each
 * scheduled job's method name against a lifecycle service method name, and only the first 2000
 * scheduled entries are looked at. Both start-schedule actions build the directory table through
 * one shared helper.
 */
using Hangfire;
using Hangfire.Storage.Monitoring;
using Models;
using Models.Dto;
using Services;
using Services.AmazonWsm;
using WSM.ViewModels.Schedule;

#pragma warning disable 1998

namespace WSM.Controllers;

[Authorize]
public class ScheduleController : WsmController
{
    private IResourcesService _resourcesService;
    private IWorkspacesService _workspacesService;
    private IWorkspacesRebootService _workspacesRebootService;
    private readonly ILoggingService _loggingService;
    private readonly IWorkSpacesStartService _workSpacesStartService;


    public ScheduleController(IServiceBundle serviceBundle, IResourcesService resourcesService,
        IWorkspacesRebootService workspacesRebootService, IWorkSpacesStartService workSpacesStartService) : base(serviceBundle)
    {
        _workspacesService = serviceBundle.WorkspacesService;
        _workspacesRebootService = workspacesRebootService;
        _resourcesService = resourcesService;
        _loggingService = serviceBundle.LoggingService;
        _workSpacesStartService = workSpacesStartService;
    }

    [HttpGet]
    [Authorize(Policy = Permissions.Configuration.ScheduleRebuild)]
    public async Task<IActionResult> Rebuild()
    {
        // Counts pending rebuild jobs by method name. Only scheduled jobs 0 to 1999 are fetched,
        // so jobs past the first 2000 are not counted. A null monitoring API gives 0.
        ScheduleRebuildViewModel? model = new()
        {
            NumStarts = JobStorage.Current.GetMonitoringApi()
                ?.ScheduledJobs(0, 2000)
                .Count(x => x.Value.Job.Method.Name == nameof(IAmazonWorkspaceLifecycleService.ScheduleRebuildWorkspace)) ?? 0,
            Bundles = await _resourcesService.GetBundles()
        };
        return View(model);
    }

    [HttpPost]
    [Authorize(Policy = Permissions.Configuration.ScheduleRebuild)]
    public async Task<IActionResult> Rebuild(ScheduleRebuildViewModel model)
    {
        // The rebuild time is passed only when the specified-time option is ticked; otherwise null
        // goes to the service. The signed-in user's name goes with the request.
        await _workspacesService.ScheduleRebuilds(model.OverRideNoRebuild,
                                                  model.BundleName,
                                                  model.SpecifiedTime ? model.RebuildTime : null,
                                                  User.Identity.Name);
        // Redirecting after the POST means a browser refresh reloads the confirmation page instead
        // of sending the form again.
        return RedirectToAction(nameof(RebuildQueued));
    }

    [Authorize(Policy = Permissions.Configuration.ScheduleRebuild)]
    public async Task<IActionResult> RebuildQueued()
    {
        return View();
    }

    [HttpGet]
    [Authorize(Policy = Permissions.Configuration.ScheduleStart)]
    public async Task<IActionResult> Start()
    {
        DateTime            now = DateTime.Now;

        // Drops the seconds, rounds the minutes down to the half hour and adds 30 minutes. At
        // 10:47 this gives 10:30 + 30 = 11:00.
        DateTime next30MinBlock = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute / 30 * 30, 0)
                                       .AddMinutes(30);

        // A block less than 15 minutes away moves on by one more block. At 10:50 the first result
        // is 11:00, only 10 minutes ahead, so the default becomes 11:30.
        if((next30MinBlock - now).TotalMinutes < 15)
            next30MinBlock = next30MinBlock.AddMinutes(30);

        // Counts queued StartWorkspace jobs with the same 2000-entry limit as the rebuild page.
        ScheduleStartViewModel? model = new()
        {
            NumStarts = JobStorage.Current.GetMonitoringApi()
                ?.ScheduledJobs(0, 2000)
                .Count(x => x.Value.Job.Method.Name == nameof(IAmazonWorkspaceLifecycleService.StartWorkspace)) ?? 0,
            Bundles   = await _resourcesService.GetBundles(),
            StartDate = next30MinBlock
        };
        return View(model);
    }

    [HttpPost]
    [Authorize(Policy = Permissions.Configuration.ScheduleStart)]
    public async Task<IActionResult> Start(ScheduleStartViewModel model)
    {
        // The posted StartDate is passed as given, whether or not the user changed the suggested
        // default.
        await _workspacesService.ScheduleStart(model.StartAll, model.BundleName, model.StartDate);
        return RedirectToAction(nameof(StartQueued));
    }

    public async Task<IActionResult> StartQueued()
    {
        // Renders the "StartComplete" view, not a view named after this action.
        return View("StartComplete");
    }
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = Permissions.Configuration.ScheduleRebuild)]
    public IActionResult RemoveScheduledRebuild()
    {
        // Reads the same first 2000 scheduled jobs as the Rebuild page, so only rebuilds within
        // that range are deleted.
        JobList<ScheduledJobDto>? scheduledJobs = JobStorage.Current.GetMonitoringApi()
            .ScheduledJobs(0, 2000);

        // The matching entries are copied into a list before any deletion starts.
        List<KeyValuePair<string, ScheduledJobDto>> scheduledRebuilds = scheduledJobs
            .Where(x => x.Value.Job.Method.Name == nameof(IAmazonWorkspaceLifecycleService.ScheduleRebuildWorkspace)).ToList();
        // If a delete throws, the loop stops. Jobs already deleted stay deleted, and the user
        // returns to the Rebuild page with no log entry written.
        try
        {
            foreach(KeyValuePair<string, ScheduledJobDto> rebuild in scheduledRebuilds)
                BackgroundJob.Delete(rebuild.Key);
        }
        catch
        {
            return RedirectToAction(nameof(Rebuild));
        }

        // The warning-level log entry is written once per request, even when no rebuild job
        // matched.
        _loggingService.CreateLog("Remove Scheduled Task", "Removed the scheduled rebuild task", null, null,
                                  User.Identity.Name, LoggingSeverity.Warning, nameof(ScheduleController),
                                  "RemovedScheduleRebuild", LogSource.WSM);

        return RedirectToAction(nameof(Rebuild));
    }

    [HttpPost]
    [Authorize(Policy = Permissions.Configuration.RebootSchedules)]
    public async Task<IActionResult> UpsertDirectory(DirectoryScheduleDto vm, [FromServices] ISchedulerService scheduler)
    {
        // After saving, the redirect carries the account and directory IDs so Index shows the same
        // directory again, with the TempData message.
        await _workspacesRebootService.UpdateDirectoryScheduleAsync(vm);
        TempData["msg"] = "Directory schedule saved.";
        return RedirectToAction(nameof(Index), new { accountId = vm.AccountId, directoryId = vm.DirectoryId });
    }

    [HttpPost]
    [Authorize(Policy = Permissions.Configuration.RebootSchedules)]
    public async Task<IActionResult> UpsertWorkspace(WorkspaceScheduleDto vm, [FromServices] ISchedulerService scheduler)
    {
        // The workspace DTO carries its directory's account and directory IDs, so the redirect
        // returns to that directory's page.
        await _workspacesRebootService.UpdateWorkspaceScheduleAsync(vm);
        TempData["msg"] = "Workspace schedule saved.";
        return RedirectToAction(nameof(Index), new { accountId = vm.AccountId, directoryId = vm.DirectoryId });
    }


    [HttpGet]
    [Authorize(Policy = Permissions.Configuration.RebootSchedules)]
    public async Task<IActionResult> Index(string? accountId, string? directoryId)
    {
        // Loads all directories, the set of directories that already have a schedule and their
        // next UTC run times. The run times decide the list order further down.
        List<Models.Directory>? directories = await _resourcesService.GetDirectories(false);

        DirectorySchedule? ds = null;
        List<WorkspaceSchedule>? wss = new List<WorkspaceSchedule>();

        HashSet<string>? scheduled = await _workspacesRebootService.GetExistingDirectorySchedules();
        Dictionary<string, DateTime>? nextRuns = await _workspacesRebootService.GetDirectoryNextRunsUtcAsync();

        // A schedule and its workspaces are loaded only when both IDs are given. Otherwise the
        // view gets a null schedule and an empty workspace list.
        if(!string.IsNullOrEmpty(accountId) && !string.IsNullOrEmpty(directoryId))
        {
            var dirMeta = directories.FirstOrDefault(x => x.AccountId == accountId && x.DirectoryId == directoryId);
            ds = await _workspacesRebootService.GetDirectorySchedule(accountId, directoryId);

            if(ds is null)
            {
                // With no stored schedule, a default is built for display only: the region comes
                // from the directory metadata (null if the directory is not listed), the time zone
                // comes from that region, and the rule is daily at 02:00.
                var region = dirMeta?.DirectoryRegion;
                var iana   = AwsRegionTimeZones.GetIanaTz(region);

                ds = new DirectorySchedule
                {
                    AccountId     = accountId,
                    DirectoryId   = directoryId,
                    Region        = region,
                    IanaTimeZone  = iana,
                    Rule     = new ScheduleRule
                    {
                        Type      = ScheduleType.Daily,
                        TimeOfDay = new TimeSpan(2, 0, 0)
                    }
                };
            }
            else
            {
                // A stored schedule without a rule gets the same daily 02:00 default.
                ds.Rule ??= new ScheduleRule
                {
                    Type      = ScheduleType.Daily,
                    TimeOfDay = new TimeSpan(2, 0, 0)
                };
                
                // Only a schedule with a nonzero Id is synced with its directory's workspaces. The
                // sync runs before the workspace schedules are read, so the list reflects it.
                if(ds.Id != 0)
                    await _workspacesRebootService.SyncDirectoryWorkspacesAsync(accountId, directoryId, ds.Region);
            }

            wss = await _workspacesRebootService.GetWorkspaceSchedules(accountId, directoryId);
        }

        DirectoryCompositeVm? model = new()
        {
            Directory = ds, Workspaces = wss, DirectoryList = directories,
            ScheduledDirectories  = scheduled,
            DirectoryNextRunsUtc  = nextRuns
        };

        // Orders directories by next UTC run. Directories with no entry get DateTime.MaxValue and
        // sort last; ties are broken by account ID, then directory ID. For example, a 01:00 UTC
        // run comes before a 05:00 run, and both come before an unscheduled directory.
        model.DirectoryList = model.DirectoryList
            .OrderBy(d => {
                var key = DirectoryCompositeVm.Key(d.AccountId, d.DirectoryId);
                return model.DirectoryNextRunsUtc is not null && model.DirectoryNextRunsUtc.TryGetValue(key, out var nextUtc)
                    ? nextUtc
                    : DateTime.MaxValue; // null/not scheduled at the end
            })
            .ThenBy(d => d.AccountId)
            .ThenBy(d => d.DirectoryId)
            .ToList();


        
        return View(model);
    }
    
    [HttpPost]
    [Authorize(Policy = Permissions.Configuration.RebootSchedules)]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteDirectory(string accountId, string directoryId)
    {
        await _workspacesRebootService.DeleteDirectoryScheduleAsync(accountId, directoryId);
        TempData["msg"] = "Directory schedule deleted.";
        // The redirect carries no IDs, so no directory is selected afterwards.
        return RedirectToAction(nameof(Index));
    }
    
    [HttpGet]
    [Authorize(Policy = Permissions.Configuration.ScheduleStart)]
    public async Task<IActionResult> WorkSpacesStartSchedules(string? accountId, string? directoryId)
    {
        // Builds one table row for every directory, and fills the form only for the directory
        // named in the query.
        List<Models.Directory> directories = await _resourcesService.GetDirectories(false);
        List<WorkSpacesStartSchedule> schedules = await _workSpacesStartService.GetSchedules();
        DateTime utcNow = DateTime.UtcNow;

        List<StartScheduleDirectoryRowVm> rows = BuildStartScheduleDirectoryRows(directories, schedules, utcNow);

        Models.Directory? selectedDirectory = directories
            .FirstOrDefault(d => d.AccountId == accountId && d.DirectoryId == directoryId);

        // These defaults (disabled, daily at 08:00, 4-hour auto-stop) show when no directory is
        // selected or the selected one has no stored schedule.
        StartScheduleVm model = new()
        {
            DirectoryList = rows,
            SelectedAccountId = accountId,
            SelectedDirectoryId = directoryId,
            SelectedDirectory = selectedDirectory,
            Enabled = false,
            FrequencyType = "Daily",
            StartTime = "08:00",
            AutoStopTimeoutHours = 4
        };

        if(selectedDirectory is not null)
        {
            // This runs only when a directory matched both IDs, which the ! operators rely on.
            WorkSpacesStartSchedule? existing = await _workSpacesStartService
                .GetSchedule(accountId!, directoryId!);

            if(existing is not null)
            {
                model.Enabled = existing.Enabled;
                model.FrequencyType = existing.FrequencyType;
                model.DayOfWeek = existing.DayOfWeek;
                model.DayOfMonth = existing.DayOfMonth;
                model.StartTime = existing.StartTime;
                model.AutoStopTimeoutHours = existing.AutoStopTimeoutHours;
            }
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = Permissions.Configuration.ScheduleStart)]
    public async Task<IActionResult> WorkSpacesStartSchedules(StartScheduleVm model)
    {
        List<Models.Directory> directories = await _resourcesService.GetDirectories(false);
        List<WorkSpacesStartSchedule> schedules = await _workSpacesStartService.GetSchedules();
        DateTime utcNow = DateTime.UtcNow;

        // The table and the selected directory are worked out again from current data, not taken
        // from the posted form.
        model.DirectoryList = BuildStartScheduleDirectoryRows(directories, schedules, utcNow);

        model.SelectedDirectory = directories
            .FirstOrDefault(d => d.AccountId == model.SelectedAccountId &&
                                 d.DirectoryId == model.SelectedDirectoryId);

        // Every check adds its error before the single IsValid test below, so all problems are
        // reported together.
        if(string.IsNullOrWhiteSpace(model.SelectedAccountId) ||
           string.IsNullOrWhiteSpace(model.SelectedDirectoryId))
            ModelState.AddModelError(string.Empty, "A directory must be selected.");

        if(model.SelectedDirectory is null)
            ModelState.AddModelError(string.Empty, "The selected directory could not be found.");

        if(string.IsNullOrWhiteSpace(model.StartTime))
            ModelState.AddModelError(nameof(model.StartTime), "Start Time is required.");

        if(string.IsNullOrWhiteSpace(model.FrequencyType))
        {
            ModelState.AddModelError(nameof(model.FrequencyType), "Frequency is required.");
        }
        else if(model.FrequencyType != "Daily" &&
                model.FrequencyType != "Weekly" &&
                model.FrequencyType != "Monthly")
        {
            ModelState.AddModelError(nameof(model.FrequencyType), "Invalid frequency selected.");
        }

        if(model.AutoStopTimeoutHours is null || model.AutoStopTimeoutHours <= 0)
            ModelState.AddModelError(nameof(model.AutoStopTimeoutHours),
                                     "Temporary AutoStop Timeout Hours must be greater than 0.");

        // Day fields that don't fit the chosen frequency are cleared, so a weekly schedule is
        // saved without DayOfMonth and a daily one without either day.
        if(model.FrequencyType == "Weekly")
        {
            if(model.DayOfWeek is null)
                ModelState.AddModelError(nameof(model.DayOfWeek), "Day of Week is required for a weekly schedule.");

            model.DayOfMonth = null;
        }
        else if(model.FrequencyType == "Monthly")
        {
            if(model.DayOfMonth is null)
                ModelState.AddModelError(nameof(model.DayOfMonth), "Day of Month is required for a monthly schedule.");
            else if(model.DayOfMonth is < 1 or > 31)
                ModelState.AddModelError(nameof(model.DayOfMonth), "Day of Month must be between 1 and 31.");

            model.DayOfWeek = null;
        }
        else if(model.FrequencyType == "Daily")
        {
            model.DayOfWeek = null;
            model.DayOfMonth = null;
        }

        // On invalid input the form is shown again with the user's entries and the rebuilt table,
        // and nothing is saved.
        if(!ModelState.IsValid)
            return View(model);

        // The validation above guarantees the ! operators: both IDs, the start time, the frequency
        // and a positive timeout are present, and the directory was found. Region is taken from
        // that directory, not from the form.
        WorkSpacesStartSchedule saveModel = new()
        {
            AccountId = model.SelectedAccountId!,
            Region = model.SelectedDirectory!.DirectoryRegion,
            DirectoryId = model.SelectedDirectoryId!,
            Enabled = model.Enabled,
            FrequencyType = model.FrequencyType!,
            DayOfWeek = model.DayOfWeek,
            DayOfMonth = model.DayOfMonth,
            StartTime = model.StartTime!,
            AutoStopTimeoutHours = model.AutoStopTimeoutHours!.Value,
            UpdatedBy = User.Identity.Name
        };

        await _workSpacesStartService.SaveSchedule(saveModel);

        // Schedules are reloaded after the save so the table shows the new state. The utcNow taken
        // at the start of the request is reused.
        schedules = await _workSpacesStartService.GetSchedules();
        model.DirectoryList = BuildStartScheduleDirectoryRows(directories, schedules, utcNow);

        ViewBag.SuccessMessage = "Schedule saved successfully.";

        // The view is returned instead of a redirect so the ViewBag success message reaches the
        // page.
        return View(model);
    }
    [Authorize(Policy = Permissions.Configuration.ScheduleStart)]
    private List<StartScheduleDirectoryRowVm> BuildStartScheduleDirectoryRows(
        List<Models.Directory> directories,
        List<WorkSpacesStartSchedule> schedules,
        DateTime utcNow)
    {
        // Each directory is paired with the first schedule that has the same account and directory
        // IDs. Rows are sorted by account, then directory. A next run is computed for every
        // configured directory, even a disabled one; an unconfigured directory gets null.
        return directories
            .OrderBy(d => d.AccountId)
            .ThenBy(d => d.DirectoryId)
            .Select(d => {
                WorkSpacesStartSchedule? schedule = schedules
                    .FirstOrDefault(s => s.AccountId == d.AccountId && s.DirectoryId == d.DirectoryId);

                StartScheduleDirectoryRowVm row = new()
                {
                    AccountId = d.AccountId,
                    Region = d.DirectoryRegion,
                    DirectoryId = d.DirectoryId,
                    DirectoryName = d.DirectoryName,
                    IsConfigured = schedule is not null,
                    IsEnabled = schedule is not null && schedule.Enabled,
                    NextRunUtc = schedule is null ? null : _workSpacesStartService.GetNextRunUtc(schedule, utcNow)
                };

                return row;
            })
            .ToList();
    }
    
}
