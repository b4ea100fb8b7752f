/*
 * Keeps reboot schedules for WorkSpaces directories and their workspaces, and runs them through
 * Hangfire. Saving a directory schedule does four things: it stores the rule, registers a
 * five-minute recurring scan for that directory, makes the per-workspace schedule rows match the
 * directory's workspace table, and recomputes each row's NextRunUtc. Each scan refreshes those
 * rows at most once an hour, then takes the rows due in the next ten minutes. Connected workspaces
 * are postponed unless forced, ALWAYS_ON workspaces are rebooted in queued batches of 20 per
 * region, and the rest are rebooted one by one; handled rows then move on to their following
 * occurrence. Next runs are worked out in local wall-clock time with NodaTime and turned back into
 * UTC. Each method opens its own context from the factory, so an entity passed to
 * RecomputeNextRunUtcAsync is saved by the caller's context, not by that method.
 */
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Helpers;
using NCrontab;
using NodaTime;
using NodaTime.TimeZones;
using Services.AmazonWsm;
using System.Linq.Expressions;
using System.Threading;
using TimeZoneConverter;

namespace Services
{
    public class WorkspacesRebootService : IWorkspacesRebootService
    {
        /// <summary>
        /// Each method creates its own short-lived context from this factory, so entities loaded in
        /// one method are tracked only by that method's context.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonCloudWatchService _amazonCloudWatchService;
        private readonly IAmazonWorkspaceAuthorisationService _amazonWorkspaceAuthorisationService;
        private readonly IAmazonWorkspaceLifecycleService _amazonWorkspaceLifecycleService;
        private readonly ILoggingService _loggingService;
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly CursorCodec _cursor;
        private static readonly object _syncLock = new();
        private static readonly Dictionary<string, DateTime> _lastDirectorySyncUtc = new(StringComparer.OrdinalIgnoreCase);

        public WorkspacesRebootService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, IAmazonCloudWatchService amazonCloudWatchService, IAmazonWorkspaceAuthorisationService amazonWorkspaceAuthorisationService, IAmazonWorkspaceLifecycleService amazonWorkspaceLifecycleService, ILoggingService loggingService, IAmazonClientFactory amazonClientFactory, CursorCodec cursor)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _amazonCloudWatchService = amazonCloudWatchService;
            _loggingService = loggingService;
            _amazonWorkspaceAuthorisationService = amazonWorkspaceAuthorisationService;
            _amazonWorkspaceLifecycleService = amazonWorkspaceLifecycleService;
            _amazonClientFactory = amazonClientFactory;
            _cursor = cursor;
        }

        /// <summary>
        /// Adds or updates the directory rule, then brings everything that depends on it in line.
        /// The save comes before the later calls because each of them opens its own context and
        /// reads the directory schedule from the database. The sync copies ForceIfConnected into
        /// new rows, and the recompute takes the rule and time zone from it. An empty IanaTimeZone
        /// is replaced by the zone mapped from the region before anything is stored.
        /// </summary>
        public async Task UpdateDirectoryScheduleAsync(
            DirectoryScheduleDto vm,
            CancellationToken cancellationToken = default)
        {
            using var db = _contextFactory.CreateDbContext();

            // Tz for regional default (IANA from AWS region map)
            var iana = string.IsNullOrWhiteSpace(vm.IanaTimeZone)
                ? AwsRegionTimeZones.GetIanaTz(vm.Region)
                : vm.IanaTimeZone;

            // Directory-level rule (update in place)
            var ds = await db.DirectorySchedules
                             .Include(x => x.Rule)
                             .FirstOrDefaultAsync(
                x => x.AccountId == vm.AccountId && x.DirectoryId == vm.DirectoryId,
                cancellationToken);

            // The lookup uses account and directory only; the region in the DTO is stored but is
            // not part of the key.
            if (ds == null)
            {
                ds = new DirectorySchedule
                {
                    AccountId = vm.AccountId,
                    DirectoryId = vm.DirectoryId,
                    Region = vm.Region,
                    IanaTimeZone = iana,
                    Rule = new ScheduleRule
                    {
                        Type = vm.Type,
                        TimeOfDay = vm.TimeOfDay,
                        DayOfWeek = vm.DayOfWeek,
                        DayOfMonth = vm.DayOfMonth
                    },
                    UpdatedUtc = DateTime.UtcNow,
                    ForceIfConnected = vm.ForceIfConnected
                };

                db.DirectorySchedules.Add(ds);
            }
            else
            {
                ds.Region = vm.Region;
                ds.IanaTimeZone = iana;
                ds.UpdatedUtc = DateTime.UtcNow;
                ds.ForceIfConnected = vm.ForceIfConnected;

                // A schedule loaded without a rule gets a new one here, and the save below inserts
                // it alongside the parent update.
                if (ds.Rule == null) ds.Rule = new ScheduleRule();

                ds.Rule.Type = vm.Type;
                ds.Rule.TimeOfDay = vm.TimeOfDay;
                ds.Rule.DayOfWeek = vm.DayOfWeek;
                ds.Rule.DayOfMonth = vm.DayOfMonth;
            }

            // Single save: parent + rule together
            await db.SaveChangesAsync(cancellationToken);

            // Registering again for the same account and directory replaces the existing recurring
            // job, since the job id is built from those two values only.
            await RegisterOrUpdateDirectoryScannerAsync(vm.AccountId, vm.DirectoryId, vm.Region, iana);
            // Create rows for discovered workspaces without inserting any Rule rows
            await SyncDirectoryWorkspacesAsync(vm.AccountId, vm.DirectoryId, vm.Region, cancellationToken);

            // Recompute NextRunUtc for members inheriting the directory rule
            await RecomputeNextRunsForDirectoryAsync(vm.AccountId, vm.DirectoryId, true, cancellationToken);
        }

        /// <summary>
        /// Adds or updates one workspace's schedule. With OverrideEnabled the workspace gets its
        /// own rule, built from the posted values with gaps filled from the directory rule. Without
        /// it the rule is cleared, so the workspace inherits the directory rule when its next run
        /// is computed. A blank IanaTimeZone is stored as null, which later resolves to the
        /// directory zone for inheriting rows and to the region zone for override rows.
        /// </summary>
        public async Task UpdateWorkspaceScheduleAsync(
    WorkspaceScheduleDto vm,
    CancellationToken cancellationToken = default)
        {
            using var db = _contextFactory.CreateDbContext();

            var ws = await db.WorkspaceSchedules
                .Include(x => x.Rule)
                .FirstOrDefaultAsync(
                    x => x.AccountId == vm.AccountId &&
                         x.DirectoryId == vm.DirectoryId &&
                         x.WorkspaceId == vm.WorkspaceId,
                    cancellationToken);

            // Loaded only as a source of fallback values for the override rule; with no directory
            // schedule those fallbacks are null.
            var ds = await db.DirectorySchedules
                .Include(x => x.Rule)
                .FirstOrDefaultAsync(
                    x => x.AccountId == vm.AccountId &&
                         x.DirectoryId == vm.DirectoryId,
                    cancellationToken);

            // A new row is keyed by account, directory and workspace; its region comes from the
            // DTO, and Username stays unset here, unlike rows created by the directory sync.
            if (ws == null)
            {
                ws = new WorkspaceSchedule
                {
                    AccountId = vm.AccountId,
                    Region = vm.Region,
                    DirectoryId = vm.DirectoryId,
                    WorkspaceId = vm.WorkspaceId
                };
                db.WorkspaceSchedules.Add(ws);
            }

            ws.OverrideEnabled = vm.OverrideEnabled;
            ws.IanaTimeZone = string.IsNullOrWhiteSpace(vm.IanaTimeZone) ? null : vm.IanaTimeZone;
            ws.ForceIfConnected = vm.ForceIfConnected;
            ws.PreNotifyMinutes = vm.PreNotifyMinutes;
            ws.UpdatedUtc = DateTime.UtcNow;

            if (ws.OverrideEnabled)
            {
                ws.Rule ??= new ScheduleRule();
                var baseRule = ds?.Rule;

                // The posted Type is kept as sent. A zero TimeOfDay counts as not supplied and falls
                // back to the directory rule, then to 03:00. A requested 00:00 therefore also falls
                // back.
                ws.Rule.Type = vm.Type;
                ws.Rule.TimeOfDay = vm.TimeOfDay != default ? vm.TimeOfDay : baseRule?.TimeOfDay ?? new TimeSpan(3, 0, 0);
                // Example: posting a null DayOfWeek while the directory rule says Friday stores
                // Friday; with no directory rule it stays null, and NextWeekly then uses Monday.
                ws.Rule.DayOfWeek = vm.DayOfWeek ?? baseRule?.DayOfWeek;
                // A null DayOfMonth with no directory rule stays null, and NextMonthly then uses
                // day 1.
                ws.Rule.DayOfMonth = vm.DayOfMonth ?? baseRule?.DayOfMonth;
                // Every override save clears CronExpression, so an override row never keeps one.
                ws.Rule.CronExpression = null;
            }
            else
            {
                // With no rule of its own, the row falls back to the directory rule in
                // RecomputeNextRunUtcAsync.
                ws.Rule = null;
            }

            // Runs before the save, so the NextRunUtc it writes onto this tracked entity is stored
            // by this context's save. If a non-override row has no directory schedule, the error
            // is written to file and NextRunUtc keeps its previous value.
            await RecomputeNextRunUtcAsync(ws, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Makes the workspace schedule rows of one directory match the ids returned by
        /// GetWorkspaceIdentitiesAsync. Missing ids get new inheriting rows, rows whose ids are no
        /// longer returned are deleted, and matching rows are left as they are. New rows get no
        /// NextRunUtc here; UpdateDirectoryScheduleAsync and ScanAndEnqueueDirectoryAsync follow
        /// with a recompute. Any failure is logged and swallowed, so callers carry on with the rows
        /// as they were.
        /// </summary>
        public async Task SyncDirectoryWorkspacesAsync(
    string accountId,
    string directoryId,
    string region,
    CancellationToken cancellationToken = default)
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();

                // Read without tracking, only to copy its ForceIfConnected into new rows; with no
                // directory schedule new rows get false.
                var ds = await db.DirectorySchedules.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.AccountId == accountId && x.DirectoryId == directoryId);

                var discovered = await GetWorkspaceIdentitiesAsync(accountId, directoryId, region, cancellationToken);

                var existing = await db.WorkspaceSchedules
                    .Where(x => x.AccountId == accountId && x.DirectoryId == directoryId)
                    .ToListAsync(cancellationToken);

                // Both lookups ignore case, so ids that differ only in letter case count as the
                // same workspace. Two stored rows whose ids differ only in case make ToDictionary
                // throw, and the outer catch then skips the whole sync.
                var existingById = existing.ToDictionary(x => x.WorkspaceId, StringComparer.OrdinalIgnoreCase);
                var discoveredSet = new HashSet<string>(
                    discovered.Select(x => x.WorkSpId),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var wdto in discovered)
                {
                    try
                    {
                        // Only additions happen in this loop; existing rows are not updated, so a
                        // changed username or directory ForceIfConnected value does not reach them
                        // here.
                        if (!existingById.ContainsKey(wdto.WorkSpId))
                        {
                            db.WorkspaceSchedules.Add(new WorkspaceSchedule
                            {
                                AccountId = accountId,
                                Region = region,
                                DirectoryId = directoryId,
                                WorkspaceId = wdto.WorkSpId,
                                Username = wdto.Username,
                                OverrideEnabled = false,
                                ForceIfConnected = ds?.ForceIfConnected ?? false,
                                Rule = null
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggingService.CreateErrorLog(
                            "Error Syncing ws schedule " + ex.Message,
                            "WorkspacesRebootService",
                            "SyncDirectoryWorkspacesAsync",
                            LoggingSeverity.ERROR,
                            ex,
                            LogSource.API);
                    }
                }

                // Every existing row missing from the discovered set is deleted, overrides
                // included. GetWorkspaceIdentitiesAsync returns an empty list when the portal
                // Reboot flag is set, and then every schedule row of the directory is removed
                // here. A failed lookup throws, and the catch below skips the sync.
                var stale = existing.Where(x => !discoveredSet.Contains(x.WorkspaceId)).ToList();
                if (stale.Count > 0)
                {
                    db.WorkspaceSchedules.RemoveRange(stale);
                }

                // One save covers both the inserts and the deletes.
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(
                    "Error Syncing ws schedule " + ex.Message,
                    "WorkspacesRebootService",
                    "SyncDirectoryWorkspacesAsync",
                    LoggingSeverity.ERROR,
                    ex,
                    LogSource.API);
            }
        }

        // Compute next runs for all workspaces under a directory
        public async Task RecomputeNextRunsForDirectoryAsync(
            string accountId,
            string directoryId,
            bool onlyNonOverrides = true,
            CancellationToken cancellationToken = default,
            bool keepRunsAhead = false)
        {
            // Rows are loaded into this context so that the NextRunUtc values set by
            // RecomputeNextRunUtcAsync are stored by the save at the end. With onlyNonOverrides,
            // override rows keep their own next run, which is what a directory rule change calls
            // for.
            using var db = _contextFactory.CreateDbContext();

            var query = db.WorkspaceSchedules
                .Include(x => x.Rule)
                .Where(x => x.AccountId == accountId && x.DirectoryId == directoryId);

            if (onlyNonOverrides)
                query = query.Where(x => !x.OverrideEnabled);

            // Example with keepRunsAhead at 11:00: a row due at 11:07 keeps that time, while a row
            // due at 10:40 is recomputed from now.
            var rows = await query.ToListAsync(cancellationToken);

            // With keepRunsAhead a row whose next run is still ahead keeps it.
            foreach (var ws in rows.Where(x => !keepRunsAhead || x.NextRunUtc <= DateTime.UtcNow))
                await RecomputeNextRunUtcAsync(ws, cancellationToken);

            await db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Registers or replaces the Hangfire recurring job that runs ScanAndEnqueueDirectoryAsync
        /// for one directory every five minutes. The job id sched:{account}:{directory} is the same
        /// one DeleteDirectoryScheduleAsync removes. All the work is synchronous, so a completed
        /// task is returned.
        /// </summary>
        public Task RegisterOrUpdateDirectoryScannerAsync(
            string accountId,
            string directoryId,
            string region,
            string? ianaTz)
        {
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentNullException(nameof(accountId));
            if (string.IsNullOrWhiteSpace(directoryId)) throw new ArgumentNullException(nameof(directoryId));
            if (string.IsNullOrWhiteSpace(region)) throw new ArgumentNullException(nameof(region));

            // try:
            // 1) ianaTz from caller (preferred)
            // 2) UTC fallback

            TimeZoneInfo tzInfo;

            try
            {
                // A zone id that TZConvert cannot resolve throws, and the catch falls back to UTC
                // instead of failing the registration.
                if (!string.IsNullOrWhiteSpace(ianaTz))
                {
                    tzInfo = TZConvert.GetTimeZoneInfo(ianaTz);
                } 
                else
                {
                    tzInfo = TimeZoneInfo.Utc;
                }                    
            }
            catch
            {
                tzInfo = TimeZoneInfo.Utc;
            }

            var recurringJobId = $"sched:{accountId}:{directoryId}";
            var cron = "*/5 * * * *";

            // A manager built with the default constructor uses Hangfire's globally configured job
            // storage.
            var recurringJobManager = new RecurringJobManager();
            var opts = new RecurringJobOptions { TimeZone = tzInfo };

            // Hangfire stores the method call with its two string arguments; at each run it
            // resolves IWorkspacesRebootService through its job activator and calls the scan.
            recurringJobManager.AddOrUpdate<IWorkspacesRebootService>(
                recurringJobId,
                s => s.ScanAndEnqueueDirectoryAsync(accountId, directoryId),
                cron, opts);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Scan run by the recurring job. It claims the hourly workspace refresh when that is due,
        /// then handles rows whose NextRunUtc falls within the next ten minutes. A workspace can
        /// therefore be rebooted up to ten minutes before its stored time. Rows that are rebooted
        /// or postponed get a later NextRunUtc, so the next scan, whose window overlaps this one by
        /// five minutes, does not take them again.
        /// </summary>
        public async Task ScanAndEnqueueDirectoryAsync(string accountId, string directoryId)
        {
            var cancellationToken = CancellationToken.None;
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // ---- Time handling: normalize to whole minutes ----
            var nowUtc = DateTime.UtcNow;
            DateTime now = nowUtc.AddSeconds(-nowUtc.Second);   // floor to minute (UTC)
            var end = now.AddMinutes(10);                       // preload horizon

            var directory = await db.DirectorySchedules.AsNoTracking()
                .FirstOrDefaultAsync(x => x.AccountId == accountId && x.DirectoryId == directoryId, cancellationToken);

            // A directory that no longer has a schedule makes the scan return at once.
            if (directory == null) return;

            // One-statement sync throttle:
            // Update only if LastWorkspaceSyncUtc is NULL or older than one hour.
            // Stamping with minute-floored UTC keeps precision across rows.
            var syncAgeCutoff = now.Subtract(TimeSpan.FromHours(1));
            // The affected-row count shows whether this call claimed the refresh, because the age
            // check sits in the same statement as the stamp. Example: last sync 10:20, now 11:25,
            // cutoff 10:25, so the row is stamped 11:25 and rows is 1. A scan at 11:30 has a
            // cutoff of 10:30, finds 11:25 newer than that, and gets 0.
            var rows = await db.Database.ExecuteSqlInterpolatedAsync($@"
                UPDATE DirectorySchedules
                SET LastWorkspaceSyncUtc = {now}
                WHERE AccountId = {accountId}
                  AND DirectoryId = {directoryId}
                  AND (LastWorkspaceSyncUtc IS NULL OR LastWorkspaceSyncUtc < {syncAgeCutoff})
                ", cancellationToken);

            // Refresh discovered workspaces only if we actually claimed this window
            if (rows > 0)
            {
                // The sync removes rows for workspaces no longer listed and adds inheriting rows
                // for new ones. The recompute that follows gives new and overdue rows a fresh
                // NextRunUtc, while rows still ahead of now keep theirs.
                await SyncDirectoryWorkspacesAsync(
                    accountId,
                    directoryId,
                    directory.Region,
                    cancellationToken);

                await RecomputeNextRunsForDirectoryAsync(
                    accountId,
                    directoryId,
                    onlyNonOverrides: false,
                    cancellationToken,
                    keepRunsAhead: true);
            }

            // Directory-level force flag, ORed below with each row's own ForceIfConnected.
            bool force = directory.ForceIfConnected;

            // 1) Get due items for the directory within [now, now+preload)
            var dueItems = await db.WorkspaceSchedules.AsNoTracking()
                .Where(x => x.AccountId == accountId
                         && x.DirectoryId == directoryId
                         && x.NextRunUtc >= now && x.NextRunUtc < end)
                .Select(x => new { x.WorkspaceId, x.Region, x.ForceIfConnected })
                .ToListAsync(cancellationToken);

            // Rows already before now fall outside the window; they get a new NextRunUtc only at
            // the next hourly refresh or schedule update. When nothing is due, the scan ends here.
            if (dueItems.Count == 0) return;

            var dueIds = dueItems.Select(x => x.WorkspaceId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Connection state and running mode come from the directory workspace table, matched
            // by workspace id within the account and directory, not from the schedule rows.
            var states = await db.DirectoryWorkspaces.AsNoTracking()
                .Where(w => w.Account == accountId
                         && w.DirectoryId == directoryId
                         && dueIds.Contains(w.WorkSpId))
                .Select(w => new WorkspaceRebootState(
                    w.DirectoryWorkspaceId,
                    w.WorkSpId,
                    w.ConnectionState,
                    w.RunningMode,
                    w.Region))
                .ToListAsync(cancellationToken);

            // ALWAYS_ON states, queued below as Hangfire jobs per region in chunks of 20 ids. Each
            // chunk is copied into its own list so that each job stores its own arguments.
            var eligibleStates = new List<WorkspaceRebootState>();
            var otherStates = new List<WorkspaceRebootState>();
            var postpone = new List<string>();

            // Each due row is sorted as follows: connected without force is postponed; otherwise
            // ALWAYS_ON goes to the queued batches, and any other running mode is rebooted
            // directly. A due row with no matching state row lands in no list, so it is neither
            // rebooted, advanced nor postponed here.
            foreach (var item in dueItems)
            {
                var st = states.FirstOrDefault(s => s.WorkSpId.Equals(item.WorkspaceId, StringComparison.OrdinalIgnoreCase));
                bool isConnected = st != null && st.ConnectionState.Equals("Connected", StringComparison.OrdinalIgnoreCase);
                var forceItem = item.ForceIfConnected | force;

                if (isConnected && !forceItem)
                    postpone.Add(item.WorkspaceId);
                else if (st != null && st.RunningMode.Equals("ALWAYS_ON", StringComparison.OrdinalIgnoreCase))
                    eligibleStates.Add(st);
                else if (st != null)
                    otherStates.Add(st);
            }

            // Enqueue batches for eligible ALWAYS_ON workspaces
            foreach (var g in eligibleStates.GroupBy(x => x.Region))
                foreach (var chunk in g.Select(x => x.WorkSpId).ToList().Chunk(20))
                    Hangfire.BackgroundJob.Enqueue<IWorkspacesRebootService>(s =>
                        s.RebootBatchAsync(accountId, g.Key, chunk.ToList()));

            // Runs after the batches are queued. Each ALWAYS_ON row is moved past the occurrence
            // just handled, so the next scan, whose window still covers the old time, does not
            // queue it again.
            if (eligibleStates.Count > 0)
            {
                foreach (var g in eligibleStates.GroupBy(x => x.Region))
                {
                    await AdvanceNextRunForManyAsync(g.Select(x => x.WorkSpId).Distinct().ToList(), accountId, g.Key, cancellationToken);
                }
            }

            // Reboot the remaining workspaces one by one
            foreach (var ws in otherStates)
            {
                try
                {
                    // A failed reboot is logged and the loop goes on; the row is still advanced
                    // below, so that occurrence is not retried.
                    await _amazonWorkspaceLifecycleService.RebootWorkspace(ws.WorkSpaceDirectoryId);
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Error Rebooting AutoStop WorkSpace", "AmazonRebootService", "ScanAndEnqueueDirectoryAsync", LoggingSeverity.ERROR, ex, LogSource.API);
                }
                // The wait adds at least 100 ms to the scan for each workspace rebooted directly.
                await Task.Delay(100, cancellationToken);
            }

            // Same advance as for the queued batches, so these rows also move past the occurrence
            // just handled.
            if (otherStates.Count > 0)
            {
                foreach (var g in otherStates.GroupBy(x => x.Region))
                {
                    await AdvanceNextRunForManyAsync(g.Select(x => x.WorkSpId).Distinct().ToList(), accountId, g.Key, cancellationToken);
                }
            }

            // For due-but-skipped, defer next attempt by at least 15 minutes
            if (postpone.Count > 0)
            {
                // Example: a connected workspace due at 11:03 and scanned at 11:00 moves to 11:15.
                // The 11:10 scan, whose window runs from 11:10 to 11:20, takes it up again.
                await PostponeNextRunForManyAsync(accountId, directoryId, postpone, now.AddMinutes(15));
            }
        }

        /// <summary>
        /// Hangfire job that reboots a list of workspaces in one account and region. Each chunk of
        /// up to 20 ids goes in one RebootWorkspaces request. When the call returns without an
        /// exception, each workspace in the chunk gets LastReboot set, Uptime reset to 0 and an
        /// execution log row for the current minute. If the call or a record update throws, the
        /// error is logged and the method moves on to the next chunk, so the rest of the failed
        /// chunk gets none of those updates.
        /// </summary>
        public async Task RebootBatchAsync(
        string accountId,
        string region,
        List<string> workspaceIds)
        {
            // Null or empty input returns before any client is created.
            if (workspaceIds == null || workspaceIds.Count == 0) return;
            // One client serves every chunk and is disposed when the method ends.
            using var client = await _amazonClientFactory.CreateWorkSpacesClient(accountId,region);

            // Reboot in batches (Amazon API 20-per-call limit)
            foreach (var batch in workspaceIds.Chunk(20))
            {
                try
                {
                    var resp = new RebootWorkspacesRequest()
                    {
                        RebootWorkspaceRequests = batch.Select(id => new RebootRequest { WorkspaceId = id }).ToList()
                    };
                    await client.RebootWorkspacesAsync(resp);

                    // If we reach here, AWS accepted all entries in this batch (no exception).
                    var utcNow = DateTime.UtcNow;
                    // Floors to the start of the minute: 11:02:37.5 gives 11:02:00. All log rows
                    // of the chunk share this WindowStartUtc.
                    var window = utcNow.AddTicks(-(DateTime.UtcNow.Ticks % TimeSpan.TicksPerMinute));

                    foreach (var ws in batch)
                    {
                        // Each workspace gets its own context and save, so records updated before
                        // a later failure stay saved.
                        using var db = _contextFactory.CreateDbContext();

                        var rec = await db.DirectoryWorkspaces
                            .FirstOrDefaultAsync(w =>
                                w.Account == accountId &&
                                w.Region == region &&
                                w.WorkSpId == ws);

                        rec.LastReboot = DateTime.UtcNow;
                        rec.Uptime = 0;

                        db.WorkspaceExecutionLogs.Add(new WorkspaceExecutionLog
                        {
                            WorkspaceId = ws,
                            WindowStartUtc = window,
                            Region = region,
                            AccountId = accountId
                        });
                        await db.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog("Batch Reboot failed", "WorkSpaceRebootService", "RebootBatchAsync", LoggingSeverity.ERROR, ex, LogSource.API);

                }
            }
        }


        // ---- Small helper to postpone next run ≥ 15 minutes for skipped workspaces ----
        private async Task PostponeNextRunForManyAsync(
            string accountId,
            string directoryId,
            List<string> workspaceIds,
            DateTime newNextRunUtc)
        {
            // Rows are matched by account, directory and workspace id; ids with no schedule row
            // are ignored.
            using var db = _contextFactory.CreateDbContext();

            foreach (var ws in await db.WorkspaceSchedules
                .Where(x => x.AccountId == accountId
                         && x.DirectoryId == directoryId
                         && workspaceIds.Contains(x.WorkspaceId))
                .ToListAsync())
            {
                // Only moves a next run later, never earlier. Example with a new time of 11:15: a
                // row at 11:03 becomes 11:15, and a row already at 11:30 stays where it is.
                if (ws.NextRunUtc <= newNextRunUtc)
                    ws.NextRunUtc = newNextRunUtc;
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Lists the workspaces of a directory that may be scheduled: rows of the directory
        /// workspace table for this account and directory that have no tag named exactly NoReboot.
        /// The tag check runs in memory after the query, so it is an ordinal, case-sensitive
        /// comparison. Any failure is written to file and rethrown.
        /// </summary>
        public async Task<List<WorkspaceIdentityDto>> GetWorkspaceIdentitiesAsync(
    string accountId,
    string directoryId,
    string region,
    CancellationToken cancellationToken)
        {
            List<WorkspaceIdentityDto> discovered = new List<WorkspaceIdentityDto>();
            try
            {
                using var db = _contextFactory.CreateDbContext();

                // Only the first configuration row is read, with no ordering applied.
                var portalConfig = await db.PortalConfiguration.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
                if (!portalConfig.Reboot)
                {
                    var rows = await db.DirectoryWorkspaces
                    .AsNoTracking()
                    .Where(x => x.DirectoryId == directoryId && x.Account == accountId).Include(g=>g.WorkspaceTags)
                    .Select(w => new { w.WorkSpId, w.Username, Tags = w.WorkspaceTags })
                    .ToListAsync(cancellationToken);

                    foreach (var ws in rows)
                    {
                        //if untagged select it
                        if (!ws.Tags.Any(t => t.TagName == "NoReboot"))
                            discovered.Add(new WorkspaceIdentityDto { WorkSpId = ws.WorkSpId, Username = ws.Username });
                    }
                }

            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("WSR177 GetWorkspaceIdsAsync failed to complete " + ex.Message + DateTime.Now);
                throw;
            }
            return discovered;
        }

        /// <summary>
        /// Sets ws.NextRunUtc on the passed entity without saving; the caller's context stores it.
        /// An inheriting row with no rule of its own takes the directory rule, and with no zone
        /// takes the directory zone; any row still without a zone uses the zone mapped from its
        /// region. fromUtc lets a caller compute from a time other than now. Any exception, such as
        /// a missing directory schedule, a null rule or an unknown zone, is written to file, and
        /// NextRunUtc keeps its old value.
        /// </summary>
        public async Task RecomputeNextRunUtcAsync(WorkspaceSchedule ws, CancellationToken cancellationToken, DateTime? fromUtc = null)
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();

                var tz = ws.IanaTimeZone;
                var rule = ws.Rule;

                if (!ws.OverrideEnabled)
                {
                    var ds = await db.DirectorySchedules
                        .Include(x => x.Rule)
                        .FirstOrDefaultAsync(x => x.AccountId == ws.AccountId && x.DirectoryId == ws.DirectoryId, cancellationToken)
                        ?? throw new InvalidOperationException("No DirectorySchedule configured.");

                    // ??= keeps a rule the row already has, even when OverrideEnabled is off.
                    rule ??= ds.Rule;
                    tz ??= ds.IanaTimeZone;
                }

                tz ??= AwsRegionTimeZones.GetIanaTz(ws.Region);
                var next = ComputeNextRunUtc(rule, tz, fromUtc ?? DateTime.UtcNow);
                ws.NextRunUtc = next;
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("WSR177 GetWorkspaceIdsAsync failed to complete " + ex.Message + DateTime.Now);
            }
        }

        /// <summary>
        /// Loads rows by account and workspace id, recomputes each one and saves them together.
        /// </summary>
        public async Task AdvanceNextRunForManyAsync(
        List<string> workspaceIds,
        string accountId,
        string directoryId,
        CancellationToken cancellationToken = default)
        {
            using var db = _contextFactory.CreateDbContext();
            var rows = await db.WorkspaceSchedules
                .Include(x => x.Rule)
                .Where(x => x.AccountId == accountId && workspaceIds.Contains(x.WorkspaceId))
                .ToListAsync(cancellationToken);

            // A row still ahead of now moves to the occurrence after the one it was due at.
            foreach (var ws in rows)
            {
                // Example with a daily 03:00 rule: a row due at 03:00 and scanned at 02:55 is
                // recomputed from 03:00. NextDaily skips a target equal to its start, so the
                // result is 03:00 the next day; recomputing from now would return the same 03:00
                // again.
                await RecomputeNextRunUtcAsync(ws, cancellationToken, ws.NextRunUtc > DateTime.UtcNow ? ws.NextRunUtc : null);
            }

            await db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Returns, in UTC, the next rule occurrence after nowUtc's local wall-clock time. nowUtc
        /// is treated as UTC whatever its Kind and converted into the IANA zone. The next local
        /// time is chosen by rule type and then mapped back to UTC. The lenient resolver takes the
        /// earlier instant for a time that happens twice when clocks go back, and shifts a skipped
        /// time forward by the length of the gap: 02:30 on a day when clocks jump from 02:00 to
        /// 03:00 becomes 03:30. Types other than Daily, Weekly and Monthly throw
        /// NotSupportedException.
        /// </summary>
        public static DateTime ComputeNextRunUtc(ScheduleRule rule, string ianaTimeZone, DateTime nowUtc)
        {
            if (rule is null) throw new ArgumentNullException(nameof(rule));
            if (string.IsNullOrWhiteSpace(ianaTimeZone)) throw new ArgumentException("Time zone is required.", nameof(ianaTimeZone));

            // The Tzdb provider throws for a zone id it does not know.
            var tz = DateTimeZoneProviders.Tzdb[ianaTimeZone];
            var nowInstant = Instant.FromDateTimeUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc));
            var nowLocal = nowInstant.InZone(tz);

            LocalDateTime nextLocal = rule.Type switch
            {
                ScheduleType.Daily => NextDaily(nowLocal.LocalDateTime, rule),
                ScheduleType.Weekly => NextWeekly(nowLocal.LocalDateTime, rule),
                ScheduleType.Monthly => NextMonthly(nowLocal.LocalDateTime, rule),
                _ => throw new NotSupportedException($"Unknown schedule type {rule.Type}")
            };

            var resolved = tz.ResolveLocal(nextLocal, Resolvers.LenientResolver);
            return resolved.ToDateTimeUtc();
        }

        /// <summary>
        /// Example with TimeOfDay 03:00: at 02:59 local the result is 03:00 today; at exactly 03:00
        /// or later it is 03:00 tomorrow.
        /// </summary>
        private static LocalDateTime NextDaily(LocalDateTime nowLocal, ScheduleRule rule)
        {
            var tod = LocalTime.FromTicksSinceMidnight(rule.TimeOfDay.Ticks);
            var todayTarget = nowLocal.Date.At(tod);
            return (nowLocal < todayTarget) ? todayTarget : nowLocal.Date.PlusDays(1).At(tod);
        }

        /// <summary>
        /// System.DayOfWeek counts Sunday as 0 and Saturday as 6, while NodaTime's IsoDayOfWeek
        /// counts Monday as 1 and Sunday as 7; the modulo makes the two Sundays agree. Example:
        /// target Wednesday (3) on a Friday (5) gives (7 + 3 - 5) % 7 = 5 days ahead. Target Sunday
        /// (0) on a Sunday (7) gives 0, or 7 once the time of day has passed. A null DayOfWeek
        /// means Monday.
        /// </summary>
        private static LocalDateTime NextWeekly(LocalDateTime nowLocal, ScheduleRule rule)
        {
            int targetDow = (int)(rule.DayOfWeek ?? DayOfWeek.Monday);
            int daysToAdd = (7 + targetDow - (int)nowLocal.DayOfWeek) % 7;
            if (daysToAdd == 0 && nowLocal.TimeOfDay >= LocalTime.FromTicksSinceMidnight(rule.TimeOfDay.Ticks))
                daysToAdd = 7;

            var nextDate = nowLocal.Date.PlusDays(daysToAdd);
            var tod = LocalTime.FromTicksSinceMidnight(rule.TimeOfDay.Ticks);
            return nextDate.At(tod);
        }

        /// <summary>
        /// The day is clamped to the length of the month, and the next month is tried once when
        /// this month's candidate is not after now. Example: day 31 at 03:00, checked on 30 April
        /// at 04:00, clamps to 30 April 03:00, which has passed, so the result is 31 May 03:00. A
        /// null DayOfMonth means day 1.
        /// </summary>
        private static LocalDateTime NextMonthly(LocalDateTime nowLocal, ScheduleRule rule)
        {
            int targetDom = rule.DayOfMonth ?? 1;
            int dom = Math.Min(targetDom, nowLocal.Calendar.GetDaysInMonth(nowLocal.Year, nowLocal.Month));
            var tod = LocalTime.FromTicksSinceMidnight(rule.TimeOfDay.Ticks);
            var candidate = new LocalDate(nowLocal.Year, nowLocal.Month, dom).At(tod);

            if (candidate <= nowLocal)
            {
                var nextMonthDate = nowLocal.Date.PlusMonths(1);
                dom = Math.Min(targetDom, nextMonthDate.Calendar.GetDaysInMonth(nextMonthDate.Year, nextMonthDate.Month));
                candidate = new LocalDate(nextMonthDate.Year, nextMonthDate.Month, dom).At(tod);
            }

            return candidate;
        }

        private static LocalDateTime NextCron(LocalDateTime nowLocal, ScheduleRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.CronExpression))
                throw new InvalidOperationException("CronExpression required for Cron type.");

            var cron = CrontabSchedule.Parse(rule.CronExpression!);
            var next = cron.GetNextOccurrence(nowLocal.ToDateTimeUnspecified());
            return LocalDateTime.FromDateTime(next);
        }


        private static string JobId(string instanceId, string action, string scope)
        => $"ec2:{instanceId}:{action}:{scope}";

        /// <summary>
        /// Returns the directory schedule with its rule, or null when none exists.
        /// </summary>
        public async Task<DirectorySchedule> GetDirectorySchedule(string accountId, string directoryId)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectorySchedules
                .Include(x => x.Rule) // Eager load navigation
                .FirstOrDefaultAsync(x => x.AccountId == accountId && x.DirectoryId == directoryId).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns every workspace row of the directory with its rule, override or not; inheriting
        /// rows usually have a null rule.
        /// </summary>
        public async Task<List<WorkspaceSchedule>> GetWorkspaceSchedules(string accountId, string directoryId)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.WorkspaceSchedules.Include(s => s.Rule)
                .Where(x => x.AccountId == accountId && x.DirectoryId == directoryId).ToListAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Returns one composite key per directory schedule in a set that ignores case, so callers
        /// can test membership by account and directory.
        /// </summary>
        public async Task<HashSet<string>> GetExistingDirectorySchedules()
        {
            using var db = _contextFactory.CreateDbContext();
            var list = await db.DirectorySchedules.AsNoTracking()
            .Select(x => new { x.AccountId, x.DirectoryId })
            .ToListAsync()
            .ConfigureAwait(false);

            return list.Select(x => DirectoryCompositeVm.Key(x.AccountId, x.DirectoryId)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Computes a fresh next run for each directory from its rule and the current time, apart
        /// from the stored NextRunUtc of its workspace rows. Directories without a rule are left
        /// out, and a blank zone falls back to the region zone. An exception from
        /// ComputeNextRunUtc, such as an unknown zone id, leaves the loop, and no map is returned.
        /// </summary>
        public async Task<Dictionary<string, DateTime>> GetDirectoryNextRunsUtcAsync(CancellationToken ct = default)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            var rows = await db.DirectorySchedules
                .AsNoTracking()
                .Include(x => x.Rule)                
                .Select(x => new { x.AccountId, x.DirectoryId, x.IanaTimeZone, x.Region, x.Rule })
                .ToListAsync(ct);

            var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in rows)
            {
                if (r.Rule is null) continue;
                var tz = string.IsNullOrWhiteSpace(r.IanaTimeZone) ? AwsRegionTimeZones.GetIanaTz(r.Region) : r.IanaTimeZone;                
                var nextUtc = ComputeNextRunUtc(r.Rule!, tz!, DateTime.UtcNow);
                map[DirectoryCompositeVm.Key(r.AccountId, r.DirectoryId)] = nextUtc;
            }

            return map;
        }
        /// <summary>
        /// Removes the directory's workspace rows, the directory row and every rule they pointed
        /// to, all in one transaction, then unregisters the directory's scanner. Rule ids are
        /// collected first because the rules are deleted by id afterwards, once no schedule row
        /// refers to them. The job is removed only after the commit, so if the transaction throws,
        /// the job stays registered.
        /// </summary>
        public async Task DeleteDirectoryScheduleAsync(
    string accountId,
    string directoryId,
    CancellationToken cancellationToken = default)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Use a transaction to keep this atomic
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

            // Collect rule IDs to delete
            var rulesToRemove = new HashSet<int>();

            // Child-level schedules first
            var wsSchedules = await db.WorkspaceSchedules
                .Include(x => x.Rule) // to get Rule.ScheduleRuleId
                .Where(x => x.AccountId == accountId && x.DirectoryId == directoryId)
                .ToListAsync(cancellationToken);

            foreach (var ws in wsSchedules)
            {
                // Rows without a rule, the usual inheriting case, add nothing, because the lifted
                // comparison on a null rule is false.
                if (ws.Rule?.ScheduleRuleId > 0)
                    rulesToRemove.Add(ws.Rule.ScheduleRuleId);
            }

            // Directory-level schedule
            var dirSchedule = await db.DirectorySchedules
                .Include(x => x.Rule) // to get Rule.ScheduleRuleId
                .FirstOrDefaultAsync(x => x.AccountId == accountId && x.DirectoryId == directoryId, cancellationToken);

            if (dirSchedule?.Rule?.ScheduleRuleId > 0)
                rulesToRemove.Add(dirSchedule.Rule.ScheduleRuleId);

            // Delete children and parent
            if (wsSchedules.Count > 0)
                db.WorkspaceSchedules.RemoveRange(wsSchedules);

            if (dirSchedule is not null)
                db.DirectorySchedules.Remove(dirSchedule);

            // This first save deletes the schedule rows so the rule rows are no longer referenced
            // when they are deleted next; both saves commit or roll back together.
            await db.SaveChangesAsync(cancellationToken);

            // Explicitly delete ScheduleRule rows (no assumption about FK cascades)
            if (rulesToRemove.Count > 0)
            {
                var rules = await db.ScheduleRules
                    .Where(r => rulesToRemove.Contains(r.ScheduleRuleId))
                    .ToListAsync(cancellationToken);

                if (rules.Count > 0)
                {
                    db.ScheduleRules.RemoveRange(rules);
                    await db.SaveChangesAsync(cancellationToken);
                }
            }

            await tx.CommitAsync(cancellationToken);

            // Unregister recurring scanner
            try
            {
                var recurringJobId = $"sched:{accountId}:{directoryId}";
                // Uses the same id format as RegisterOrUpdateDirectoryScannerAsync and goes
                // through Hangfire's global storage.
                RecurringJob.RemoveIfExists(recurringJobId);
            }
            catch
            {
                // best-effort: avoid failing the caller if Hangfire is not available or job doesn't exist
            }
        }
    }
}
