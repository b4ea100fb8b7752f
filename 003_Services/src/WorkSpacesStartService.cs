/*
 * Runs scheduled starts of Amazon WorkSpaces for each directory, using start schedules stored in
 * the database under an account and directory. ProcessDueSchedules loads the enabled schedules and
 * checks each one with IsScheduleDueNow. For each schedule that is due, ExecuteSchedule sets the
 * schedule's auto-stop timeout on the eligible workspaces, starts them in groups of 25, records
 * the trigger time, and queues a Hangfire job. After AutoStopTimeoutHours that job calls
 * RevertDirectoryAutoStopTimeout, which sets the timeout back from the portal configuration.
 * GetNextRunUtc works out the next firing time on its own, without the due check or the trigger
 * record.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Services
{
    public class WorkSpacesStartService : IWorkSpacesStartService
    {
        /// <summary>
        /// Every method creates its own context from this factory and disposes it before returning,
        /// so no tracked entity passes from one method to another.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Gives a WorkSpaces client for an account and region; the start and modify calls below
        /// are sent through it.
        /// </summary>
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly IAmazonWorkspaceLifecycleService _amazonWorkspaceLifecycleService;

        public WorkSpacesStartService(
            IDbContextFactory<WsmContext> contextFactory,
            ILoggingService loggingService,
            IAmazonClientFactory amazonClientFactory,
            IAmazonWorkspaceLifecycleService amazonWorkspaceLifecycleService)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;
            _amazonClientFactory = amazonClientFactory;
            _amazonWorkspaceLifecycleService = amazonWorkspaceLifecycleService;
        }

        /// <summary>
        /// Matches only on account and directory and returns null when nothing matches;
        /// RevertDirectoryAutoStopTimeout also matches on region.
        /// </summary>
        public async Task<WorkSpacesStartSchedule?> GetSchedule(string accountId, string directoryId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.WorkSpacesStartSchedules
                    .FirstOrDefaultAsync(x => x.AccountId == accountId && x.DirectoryId == directoryId);
            }
        }

        /// <summary>
        /// Returns every schedule, disabled ones too.
        /// </summary>
        public async Task<List<WorkSpacesStartSchedule>> GetSchedules()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.WorkSpacesStartSchedules
                    .ToListAsync();
            }
        }

        /// <summary>
        /// Upsert keyed on account and directory. A new schedule is inserted as the object passed
        /// in; an existing row gets only the fields copied below, so its Region, Id and
        /// LastTriggeredUtc stay as stored.
        /// </summary>
        public async Task SaveSchedule(WorkSpacesStartSchedule schedule)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var existing = await db.WorkSpacesStartSchedules
                    .FirstOrDefaultAsync(x => x.AccountId == schedule.AccountId && x.DirectoryId == schedule.DirectoryId);

                if (existing == null)
                {
                    schedule.CreatedDate = DateTime.UtcNow;
                    // On the first save the creator is taken from UpdatedBy, so callers must fill
                    // UpdatedBy even for new schedules.
                    schedule.CreatedBy = schedule.UpdatedBy;
                    db.WorkSpacesStartSchedules.Add(schedule);
                }
                else
                {
                    existing.Enabled = schedule.Enabled;
                    existing.FrequencyType = schedule.FrequencyType;
                    existing.DayOfWeek = schedule.DayOfWeek;
                    existing.DayOfMonth = schedule.DayOfMonth;
                    existing.StartTime = schedule.StartTime;
                    existing.AutoStopTimeoutHours = schedule.AutoStopTimeoutHours;
                    existing.UpdatedDate = DateTime.UtcNow;
                    existing.UpdatedBy = schedule.UpdatedBy;
                }

                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns null when the schedule is missing or disabled, has no start time or one that
        /// cannot be parsed, has an unknown frequency, or lacks the day its frequency needs. The
        /// result is always strictly after utcNow.
        /// </summary>
        public DateTime? GetNextRunUtc(WorkSpacesStartSchedule? schedule, DateTime utcNow)
        {
            if (schedule == null)
            {
                return null;
            }

            if (!schedule.Enabled)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(schedule.StartTime))
            {
                return null;
            }

            // The exact "hh\:mm" form (for example "07:30") is tried first; the general parse with
            // the current culture is the fallback and also accepts forms like "7:30" or
            // "07:30:15". Only hours and minutes are used later, so any seconds are dropped.
            if (!TimeSpan.TryParseExact(
                    schedule.StartTime,
                    "hh\\:mm",
                    CultureInfo.InvariantCulture,
                    out var startTime))
            {
                if (!TimeSpan.TryParse(schedule.StartTime, out startTime))
                {
                    return null;
                }
            }

            // SpecifyKind only relabels the value and does not convert it, so a local time passed
            // in is treated as if it were already UTC.
            var utcNowValue = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);

            if (string.Equals(schedule.FrequencyType, "Daily", StringComparison.OrdinalIgnoreCase))
            {
                var candidate = new DateTime(
                    utcNowValue.Year,
                    utcNowValue.Month,
                    utcNowValue.Day,
                    startTime.Hours,
                    startTime.Minutes,
                    0,
                    DateTimeKind.Utc);

                // A start equal to now also counts as past. Example: now 08:00, start 07:30, so
                // today's 07:30 has passed and the result is tomorrow at 07:30.
                if (candidate <= utcNowValue)
                {
                    candidate = candidate.AddDays(1);
                }

                return candidate;
            }

            if (string.Equals(schedule.FrequencyType, "Weekly", StringComparison.OrdinalIgnoreCase))
            {
                if (!schedule.DayOfWeek.HasValue)
                {
                    return null;
                }

                var targetDow = schedule.DayOfWeek.Value;

                // The offset runs from 0 to 7 inclusive, so when today is the target day but its
                // time has passed, offset 7 gives the same weekday next week. DayOfWeek is
                // compared as an int with Sunday as 0, so a stored value outside 0–6 never matches
                // and the method returns null.
                for (var offset = 0; offset <= 7; offset++)
                {
                    var day = utcNowValue.Date.AddDays(offset);
                    var dayOfWeek = (int)day.DayOfWeek;

                    if (dayOfWeek == targetDow)
                    {
                        var candidate = new DateTime(
                            day.Year,
                            day.Month,
                            day.Day,
                            startTime.Hours,
                            startTime.Minutes,
                            0,
                            DateTimeKind.Utc);

                        if (candidate > utcNowValue)
                        {
                            return candidate;
                        }
                    }
                }

                return null;
            }

            if (string.Equals(schedule.FrequencyType, "Monthly", StringComparison.OrdinalIgnoreCase))
            {
                if (!schedule.DayOfMonth.HasValue)
                {
                    return null;
                }

                var targetDay = schedule.DayOfMonth.Value;

                if (targetDay < 1 || targetDay > 31)
                {
                    return null;
                }

                // Looks up to 24 months ahead, starting from the first of the current month, and
                // skips months shorter than the target day. Example: target 31 on 10 April skips
                // April (30 days) and returns 31 May at the start time.
                for (var monthOffset = 0; monthOffset < 24; monthOffset++)
                {
                    var monthBase = new DateTime(utcNowValue.Year, utcNowValue.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(monthOffset);
                    var daysInMonth = DateTime.DaysInMonth(monthBase.Year, monthBase.Month);

                    if (targetDay <= daysInMonth)
                    {
                        var candidate = new DateTime(
                            monthBase.Year,
                            monthBase.Month,
                            targetDay,
                            startTime.Hours,
                            startTime.Minutes,
                            0,
                            DateTimeKind.Utc);

                        if (candidate > utcNowValue)
                        {
                            return candidate;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A schedule is due when today's start time falls within the last five minutes up to the
        /// current minute, the day matches the frequency, and it has not already been triggered for
        /// today's start time.
        /// </summary>
        public bool IsScheduleDueNow(WorkSpacesStartSchedule schedule, DateTime utcNow)
        {
            if (schedule == null || !schedule.Enabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(schedule.StartTime))
            {
                return false;
            }

            // Uses only the general parse, with no exact "hh\:mm" attempt first as GetNextRunUtc
            // makes.
            if (!TimeSpan.TryParse(schedule.StartTime, out var scheduledTime))
            {
                return false;
            }

            // Seconds are cut off so the window works on whole minutes. The constructor labels
            // both values UTC whatever utcNow's Kind is.
            var currentMinuteUtc = new DateTime(
                utcNow.Year,
                utcNow.Month,
                utcNow.Day,
                utcNow.Hour,
                utcNow.Minute,
                0,
                DateTimeKind.Utc);

            var scheduledUtc = new DateTime(
                utcNow.Year,
                utcNow.Month,
                utcNow.Day,
                scheduledTime.Hours,
                scheduledTime.Minutes,
                0,
                DateTimeKind.Utc);

            // Both ends are inclusive. Example: start 07:30, now 07:33:40; the current minute is
            // 07:33 and the window runs 07:28–07:33, so the schedule is due. At 07:36 the window
            // is 07:31–07:36 and it is not. The window uses today's date, so a start at 23:58 is
            // seen only by polls at 23:58 and 23:59.
            var isWithinWindow = scheduledUtc <= currentMinuteUtc && scheduledUtc >= currentMinuteUtc.AddMinutes(-5);
            if (!isWithinWindow)
            {
                return false;
            }

            if (string.Equals(schedule.FrequencyType, "Daily", StringComparison.OrdinalIgnoreCase))
            {
                // Polls close together can both fall inside the same window, so the trigger check
                // is what stops a second start.
                return !WasAlreadyTriggered(schedule, scheduledUtc);
            }

            if (string.Equals(schedule.FrequencyType, "Weekly", StringComparison.OrdinalIgnoreCase))
            {
                if (!schedule.DayOfWeek.HasValue)
                {
                    return false;
                }

                // The enum is cast to int, Sunday being 0, to compare with the stored number.
                var currentDayOfWeek = (int)utcNow.DayOfWeek;
                if (currentDayOfWeek != schedule.DayOfWeek.Value)
                {
                    return false;
                }

                return !WasAlreadyTriggered(schedule, scheduledUtc);
            }

            if (string.Equals(schedule.FrequencyType, "Monthly", StringComparison.OrdinalIgnoreCase))
            {
                if (!schedule.DayOfMonth.HasValue)
                {
                    return false;
                }

                var currentDayOfMonth = utcNow.Day;
                // A day such as 31 never matches in a shorter month, so that month has no run.
                if (currentDayOfMonth != schedule.DayOfMonth.Value)
                {
                    return false;
                }

                return !WasAlreadyTriggered(schedule, scheduledUtc);
            }

            // An unknown or empty frequency is never due.
            return false;
        }

        /// <summary>
        /// Returns true when the last trigger is at or after today's start time.
        /// MarkScheduleTriggered stores the poll time, which is at or after scheduledUtc within the
        /// window, so later polls in that window return false. A trigger from an earlier day is
        /// before today's start time, so it does not block.
        /// </summary>
        private bool WasAlreadyTriggered(WorkSpacesStartSchedule schedule, DateTime scheduledUtc)
        {
            if (!schedule.LastTriggeredUtc.HasValue)
            {
                return false;
            }

            return schedule.LastTriggeredUtc.Value >= scheduledUtc;
        }

        /// <summary>
        /// If no schedule has this id, the method returns without error. The updater is always
        /// recorded as "Hangfire".
        /// </summary>
        public async Task MarkScheduleTriggered(int scheduleId, DateTime triggeredUtc)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var schedule = await db.WorkSpacesStartSchedules
                    .FirstOrDefaultAsync(x => x.Id == scheduleId);

                if (schedule == null)
                {
                    return;
                }

                schedule.LastTriggeredUtc = triggeredUtc;
                schedule.UpdatedDate = DateTime.UtcNow;
                schedule.UpdatedBy = "Hangfire";

                await db.SaveChangesAsync();
            }
        }

        public async Task ProcessDueSchedules()
        {
            using var db = _contextFactory.CreateDbContext();

            // One timestamp is taken for all schedules, so every schedule is checked against the
            // same instant and marked with it.
            var utcNow = DateTime.UtcNow;

            var schedules = await db.WorkSpacesStartSchedules
                .Where(x => x.Enabled)
                .ToListAsync();

            // Schedules run one after another; a slow start for one schedule delays the check of
            // the rest, which still use the same utcNow.
            foreach (var schedule in schedules)
            {
                if (!IsScheduleDueNow(schedule, utcNow))
                {
                    continue;
                }

                await ExecuteSchedule(schedule, utcNow);
            }
        }

        /// <summary>
        /// Sets the auto-stop timeout of the directory's eligible workspaces from the portal
        /// configuration, the first PortalConfiguration row. The schedule row itself is not saved.
        /// </summary>
        public async Task RevertDirectoryAutoStopTimeout(string accountId, string region, string directoryId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var pTimeout = db.PortalConfiguration.FirstOrDefault().ASTimeout;
                // A zero portal timeout is replaced with 60 minutes.
                if(pTimeout == 0)
                {
                    pTimeout = 60;
                }

                // This read is untracked, and the fallback object is never added to the context,
                // so setting AutoStopTimeoutHours only changes the value passed to the update. A
                // fallback schedule has Id 0, which shows up only in the summary log.
                var schedule = db.WorkSpacesStartSchedules.AsNoTracking().FirstOrDefault(x => x.AccountId == accountId && x.DirectoryId == directoryId && x.Region == region)
                    ?? new WorkSpacesStartSchedule { AccountId = accountId, DirectoryId = directoryId, Region = region };

                // The portal value is taken as minutes and turned into hours here;
                // BatchUpdateAutoStopTimeout multiplies by 60 again. For example, 120 becomes 2
                // hours and is sent as 120 minutes.
                schedule.AutoStopTimeoutHours = pTimeout / 60;

                // fetch all workspaces in the directory
                var directoryWorkSpaces = await db.DirectoryWorkspaces
                    .AsNoTracking()
                    .Where(x => x.Account == accountId && x.DirectoryId == directoryId)
                    .ToListAsync();

                var terminationInProgressCount = directoryWorkSpaces.Where(x => string.Equals(x.RunningMode, "AUTO_STOP", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.State, "TERMINATED", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.State, "TERMINATING", StringComparison.OrdinalIgnoreCase)).Count();

                // Uses the same filter as GetEligibleDirectoryWorkSpaces, read at the time of the
                // revert, so workspaces in any other state at that moment keep the timeout set by
                // the schedule.
                var eligibleWorkSpaces = directoryWorkSpaces.Where(x => string.Equals(x.RunningMode, "AUTO_STOP", StringComparison.OrdinalIgnoreCase) && (string.Equals(x.State, "STOPPED", StringComparison.OrdinalIgnoreCase) || string.Equals(x.State, "AVAILABLE", StringComparison.OrdinalIgnoreCase))).ToList();

                await BatchUpdateAutoStopTimeout(schedule, eligibleWorkSpaces);
            }
        }

        /// <summary>
        /// Order matters. The timeout is set before the start calls so the started workspaces
        /// already carry the schedule's timeout. The trigger is recorded before the revert job is
        /// queued.
        /// </summary>
        private async Task ExecuteSchedule(WorkSpacesStartSchedule schedule, DateTime utcNow)
        {
            // fetch all workspaces in the directory
            var eligibleWorkSpaces = await GetEligibleDirectoryWorkSpaces(schedule.AccountId, schedule.DirectoryId);

            try
            {
                // A failure while setting the timeout is logged, and the start still goes ahead.
                await BatchUpdateAutoStopTimeout(schedule, eligibleWorkSpaces.ToList());
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, nameof(WorkSpacesStartService), nameof(ExecuteSchedule), LoggingSeverity.Error, ex);
            }
            //loop through eligible workspaces in batches for starting
            foreach (var batch in eligibleWorkSpaces.Chunk(25))
            {
                try
                {
                    var workSpacesIds = new List<StartRequest>();
                    foreach (var ws in batch)
                    {
                        workSpacesIds.Add(new StartRequest { WorkspaceId = ws.WorkSpId });
                    }

                    await BatchStartWorkspace(schedule.AccountId, schedule.Region, workSpacesIds);
                }
                catch (Exception ex)
                {
                    // Marking the schedule as triggered here keeps later polls in the same window
                    // from running it again even if a later step fails.
                    _loggingService.CreateErrorLog(ex.Message, nameof(WorkSpacesStartService), nameof(ExecuteSchedule), LoggingSeverity.Error, ex);
                    // Fail safe - just mark triggered and move on
                    await MarkScheduleTriggered(schedule.Id, utcNow);
                }
            }

            _loggingService.CreateLog(
                "WorkSpaces Start Schedule Execute",
                $"Executing start schedule. ScheduleId={schedule.Id}, AccountId={schedule.AccountId}, DirectoryId={schedule.DirectoryId}, StartTime={schedule.StartTime}, UtcNow={utcNow:yyyy-MM-dd HH:mm:ss}",
                null,
                null,
                "Hangfire",
                LoggingSeverity.Information,
                nameof(WorkSpacesStartService),
                nameof(ExecuteSchedule));

            // Stores the poll's utcNow, which WasAlreadyTriggered compares with today's start
            // time.
            await MarkScheduleTriggered(schedule.Id, utcNow);
            // schedule auto-stop revert
            BackgroundJob.Schedule<Services.IWorkSpacesStartService>(
                    wsstart => wsstart.RevertDirectoryAutoStopTimeout(schedule.AccountId, schedule.Region, schedule.DirectoryId),
                    TimeSpan.FromHours(schedule.AutoStopTimeoutHours));
        }

        /// <summary>
        /// Loads every workspace for the account and directory, then keeps, in memory, those in
        /// AUTO_STOP running mode whose state is STOPPED or AVAILABLE.
        /// </summary>
        public async Task<List<DirectoryWorkspace>> GetEligibleDirectoryWorkSpaces(string accountId, string directoryId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // fetch all workspaces in the directory
                var directoryWorkSpaces = await db.DirectoryWorkspaces
                    .AsNoTracking()
                    .Where(x => x.Account == accountId && x.DirectoryId == directoryId)
                    .ToListAsync();

                // filter eligible workspaces (case-insensitive)
                var eligibleWorkSpaces = directoryWorkSpaces
                    .Where(x => string.Equals(x.RunningMode, "AUTO_STOP", StringComparison.OrdinalIgnoreCase) && (string.Equals(x.State, "STOPPED", StringComparison.OrdinalIgnoreCase) || string.Equals(x.State, "AVAILABLE", StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                return eligibleWorkSpaces;
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so the caller's catch does not see failures from
        /// the start call. Both success and failure are logged at Debug severity.
        /// </summary>
        private async Task BatchStartWorkspace(string account, string region, List<StartRequest> workSpaces)
        {
            try
            {
                var wsClient = await _amazonClientFactory.CreateWorkSpacesClient(account, region);

                var request = new StartWorkspacesRequest();
                request.StartWorkspaceRequests = workSpaces;
                var response = await wsClient.StartWorkspacesAsync(request);

                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    _loggingService.CreateLog("Batch Start Success", "Batch Start Succeded", "", "", "Scheduled Start", LoggingSeverity.Debug, nameof(WorkSpacesStartService), nameof(BatchStartWorkspace));
                }
                else
                {
                    _loggingService.CreateLog("Batch Start Failed", "Batch Start Failed", "", "", "Scheduled Start", LoggingSeverity.Debug, nameof(WorkSpacesStartService), nameof(BatchStartWorkspace));
                }
            }
            catch(Exception exception)
            {
                _loggingService.CreateErrorLog(exception.Message, "AmazonWorkspaceService", nameof(BatchStartWorkspace), LoggingSeverity.Error, exception);
            }
        }

        /// <summary>
        /// One client serves the whole list, and each workspace is changed with its own request. A
        /// failure on one workspace is logged and the loop goes on to the next.
        /// </summary>
        private async Task BatchUpdateAutoStopTimeout(WorkSpacesStartSchedule schedule, List<DirectoryWorkspace> workSpacesBatch)
        {
            var client = await _amazonClientFactory.CreateWorkSpacesClient(schedule.AccountId, schedule.Region);
           
            foreach (var workspace in workSpacesBatch)
            {
                var workspaceProperties = new WorkspaceProperties
                {
                    RunningModeAutoStopTimeoutInMinutes = schedule.AutoStopTimeoutHours * 60
                };

                var request = new ModifyWorkspacePropertiesRequest
                {
                    WorkspaceProperties = workspaceProperties,
                    WorkspaceId = workspace.WorkSpId
                };

                try
                {
                    var response = await client.ModifyWorkspacePropertiesAsync(request);

                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        _loggingService.CreateLog("Change Auto Stop Time Success", $"Change to {request.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes} Succeded", request.WorkspaceId, workspace.Username, "Scheduled Start", LoggingSeverity.Debug, nameof(WorkSpacesStartService), nameof(BatchUpdateAutoStopTimeout));

                        // After the service accepts the change, the stored AutoStopMinutes is
                        // updated in a fresh context for each workspace, so the database matches
                        // the value just sent.
                        using (var db = _contextFactory.CreateDbContext())
                        {
                            var directoryWorkspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == workspace.DirectoryWorkspaceId);
                            directoryWorkspace.AutoStopMinutes = schedule.AutoStopTimeoutHours *60;

                            await db.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        _loggingService.CreateLog("Change Auto Stop Time Fail", $"Change to {request.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes} Failed", request.WorkspaceId, workspace.Username, "Scheduled Start", LoggingSeverity.Warning, nameof(WorkSpacesStartService), nameof(BatchUpdateAutoStopTimeout));
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog(workspace.WorkSpId + " " + ex.Message, "WorkspaceStartService", "BatchUpdateAutoStopTimeout", LoggingSeverity.Error, ex);
                }
            }

            // Requested is the number of workspaces given, not the number that succeeded.
            _loggingService.CreateLog(
                "WorkSpaces Start Schedule AutoStop Update",
                $"AutoStop timeout update completed. ScheduleId={schedule.Id}, AccountId={schedule.AccountId}, DirectoryId={schedule.DirectoryId}, Requested={workSpacesBatch.Count}, TemporaryAutoStopTimeoutHours={schedule.AutoStopTimeoutHours}",
                null,
                null,
                "Hangfire",
                LoggingSeverity.Information,
                nameof(WorkSpacesStartService),
                nameof(BatchUpdateAutoStopTimeout));
        }
    }
}
