/*
 * Builds live and recent views of one fleet's instances: FleetLive joins the current session
 * snapshot with the inventory's instance type, while FleetNodes and FleetNodeDetails read recorded
 * sessions from the database. Both history methods start from FleetSessionScope, which loads the
 * fleet's sessions overlapping a window and flags instances that also hosted other fleets,
 * accounts or regions. Instance stats and processes are then loaded only for unflagged instances.
 * They are kept only when their user and time fall inside one of those sessions. Every capped
 * query fetches one row past its limit and throws FleetVisualiserLimitException when that extra
 * row appears.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Services.AmazonWsm
{
    public partial class WorkSpacesApplicationsService
    {
        /// <summary>
        /// Static, so every instance of the service in the process shares this gate, and its count
        /// of one admits a single holder at a time.
        /// </summary>
        private static readonly SemaphoreSlim InventoryGate = new(1, 1);
        private static readonly SemaphoreSlim SessionsGate = new(1, 1);

        /// <summary>
        /// One row of focus time for a process, tied to a user, session, account, region, receive
        /// time and usage day.
        /// </summary>
        private sealed class UsageRow
        {
            public string ProcessName { get; set; }
            public string? Username { get; set; }
            public decimal FocusSeconds { get; set; }
            public string Account { get; set; }
            public string Region { get; set; }
            public string SessionId { get; set; }
            public DateTime ReceivedUtc { get; set; }
            public DateTime UsageDate { get; set; }
        }

        /// <summary>
        /// Groups the live sessions of one fleet by instance ID and user, ignoring case, and drops
        /// sessions with a blank instance or user ID. The instance type comes from the first
        /// matching inventory fleet and is null when none matches. Each user's start time is the
        /// earliest start among that user's sessions.
        /// </summary>
        public async Task<FleetLiveTopology> FleetLive(string account, string region, string fleet, CancellationToken ct)
        {
            var live = await Live(ct);
            var inventory = await Inventory(ct);
            var instanceType = inventory.Fleets
                .FirstOrDefault(f => f.Account == account && f.Region == region && f.Fleet.Name == fleet)?.Fleet.InstanceType;
            var scoped = live.Sessions.Where(s => s.Account == account && s.Region == region && s.Session.FleetName == fleet);
            // Any instance ID seen in a live session outside this account, region and fleet marks
            // the node as ambiguous. For example, if i-1 hosts sessions of fleets A and B, viewing
            // A reports i-1 as ambiguous.
            var elsewhere = live.Sessions
                .Where(s => s.Account != account || s.Region != region || s.Session.FleetName != fleet)
                .Select(s => s.Session.InstanceId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Recorded session time is UTC; DateTimeKind.Unspecified would serialise it with no 'Z'
            // and the browser would read it as local and put every duration off by any non-UTC offset.
            return new FleetLiveTopology
            {
                Account = account,
                Region = region,
                Fleet = fleet,
                CheckedUtc = live.CheckedUtc,
                Warnings = live.Warnings.ToList(),
                Nodes = scoped.Where(s => !string.IsNullOrWhiteSpace(s.Session.InstanceId))
                    .GroupBy(s => s.Session.InstanceId, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key)
                    .Select(g => new FleetLiveInstance
                    {
                        InstanceId = g.Key,
                        InstanceType = instanceType,
                        Ambiguous = elsewhere.Contains(g.Key),
                        UserNodes = g.Where(s => !string.IsNullOrWhiteSpace(s.Session.UserId))
                            .GroupBy(s => s.Session.UserId!, StringComparer.OrdinalIgnoreCase)
                            .OrderBy(u => u.Key)
                            .Select(u => new FleetLiveUser
                            {
                                Username = u.Key,
                                StartUtc = u.Min(s => s.Session.StartTime) is { } start
                                    ? DateTime.SpecifyKind(start, DateTimeKind.Utc)
                                    : null,
                            }).ToList(),
                    }).ToList(),
            };
        }

        /// <summary>
        /// Recorded sessions of one fleet that overlap a local-time window, optionally on one
        /// instance, and the instances among them that in the same window also host sessions of
        /// another fleet, account or region.
        /// </summary>
        private sealed record FleetScope(List<AppStreamSession> Sessions, HashSet<string> Ambiguous);

        /// <summary>
        /// Sessions without an instance ID are excluded. A session overlaps the window when it
        /// starts no later than its end, expires after its start, and has either not ended or ended
        /// at or after the local start. A session that ended at 09:55 local is left out of a 10:00
        /// window even if its expiry is later.
        /// </summary>
        private async Task<FleetScope> FleetSessionScope(string account, string region, string fleet,
            DateTime from, DateTime until, string? instanceId, CancellationToken ct)
        {
            // Start and expiry are stored as UTC and the ended time as local time, so each is
            // compared with the window on its own clock.
            var fromUtc = from.ToUniversalTime();
            // Callers pass DateTime.Now values, and ToUniversalTime treats local and unspecified
            // kinds as local time.
            var untilUtc = until.ToUniversalTime();
            await using var db = await _factory.CreateDbContextAsync(ct);
            var overlapping = db.AppStreamSessions.AsNoTracking()
                .Where(s => s.InstanceId != null && s.StartTime <= untilUtc && s.ExpirationTime > fromUtc &&
                    (s.SessionEndedTime == null || s.SessionEndedTime >= from));
            // The optional instance filter is applied to the shared query, so the ambiguity check
            // below is narrowed to the same instance.
            if (!string.IsNullOrWhiteSpace(instanceId))
                overlapping = overlapping.Where(s => s.InstanceId == instanceId);
            // Ordering by start time, then ID, makes the capped result repeatable; taking one
            // extra row shows that the limit was exceeded without counting every match.
            var sessions = await overlapping
                .Where(s => s.Account == account && s.Region == region && s.FleetName == fleet)
                .OrderBy(s => s.StartTime).ThenBy(s => s.Id)
                .Take(FleetSessionLimit + 1).ToListAsync(ct);
            if (sessions.Count > FleetSessionLimit) throw new FleetVisualiserLimitException();
            var instances = sessions.Select(s => s.InstanceId).Distinct().ToList();
            // This reuses the same window and instance filters, so an instance counts as ambiguous
            // only when the other fleet's session overlaps this window.
            var ambiguous = await overlapping
                .Where(s => instances.Contains(s.InstanceId) &&
                    (s.Account != account || s.Region != region || s.FleetName != fleet))
                .Select(s => s.InstanceId).Distinct().ToListAsync(ct);
            return new FleetScope(sessions, ambiguous.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One node per instance of the fleet that held a session in the last <paramref name="minutes"/>
        /// minutes, with its session users and its CPU and memory trend from the samples of those
        /// sessions. An ambiguous instance gets no samples, as in <see cref="FleetNodeDetails"/>.
        /// </summary>
        public async Task<object> FleetNodes(string account, string region, string fleet, int minutes, CancellationToken ct)
        {
            // The window uses local time because stat update times are compared directly against
            // it.
            var until = DateTime.Now;
            var from = until.AddMinutes(-minutes);
            var scope = await FleetSessionScope(account, region, fleet, from, until, null, ct);
            var instances = scope.Sessions.Select(s => s.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Ambiguous instances are excluded here, so their nodes are built with no samples.
            var clear = instances.Where(i => !scope.Ambiguous.Contains(i)).ToList();
            List<FleetNodeSample> samples = [];
            // When every instance is ambiguous or none exist, no stats query is made.
            if (clear.Count > 0)
            {
                await using var db = await _factory.CreateDbContextAsync(ct);
                // Newest samples come first, so the capped read keeps the most recent rows.
                samples = await db.Stats.AsNoTracking()
                    .Where(s => clear.Contains(s.InstanceId) && s.Updatetime >= from && s.Updatetime <= until)
                    .OrderByDescending(s => s.Updatetime).ThenByDescending(s => s.id)
                    .Select(s => new FleetNodeSample { InstanceId = s.InstanceId, Username = s.Username, Time = s.Updatetime, Id = s.id,
                        PhysicalMemory = s.PhysicalMemory, Cpu = s.ProcessorInUse, Memory = s.MemoryInUse })
                    .Take(FleetSampleLimit + 1).ToListAsync(ct);
                if (samples.Count > FleetSampleLimit) throw new FleetVisualiserLimitException();
            }
            var nodes = instances.OrderBy(i => i, StringComparer.OrdinalIgnoreCase).Select(i =>
            {
                var onInstance = scope.Sessions.Where(s => string.Equals(s.InstanceId, i, StringComparison.OrdinalIgnoreCase)).ToList();
                // The user count covers distinct non-blank user IDs, ignoring case.
                var users = onInstance.Select(s => s.UserId).Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // Samples are kept only if they come from this instance and fall within one of its
                // sessions for the same user.
                var rows = samples.Where(s => string.Equals(s.InstanceId, i, StringComparison.OrdinalIgnoreCase) &&
                    FleetSampleMatches(onInstance, s.Username, s.Time));
                return FleetVisualiserAggregation.BuildNode(i, users, rows, from, until, scope.Ambiguous.Contains(i));
            }).ToList();
            return new { fromUtc = FleetVisualiserAggregation.Utc(from), toUtc = FleetVisualiserAggregation.Utc(until), nodes };
        }

        /// <summary>
        /// Stats times are local, start and expiry are stored as UTC, and the ended time is local.
        /// The first two are therefore converted to local before comparing, and the ended time is
        /// used as is. With start 08:00 UTC and expiry 16:00 UTC on a UTC+2 host, the window is
        /// 10:00 to 18:00 local. A 12:30 sample by the same user, ignoring case and surrounding
        /// spaces, matches unless the session ended at or before 12:30. The end of the window is
        /// exclusive.
        /// </summary>
        private static bool FleetSampleMatches(IEnumerable<AppStreamSession> sessions, string? username, DateTime time)
            => !string.IsNullOrWhiteSpace(username) && sessions.Any(s =>
                string.Equals(s.UserId?.Trim(), username.Trim(), StringComparison.OrdinalIgnoreCase)
                && time >= DateTime.SpecifyKind(s.StartTime, DateTimeKind.Utc).ToLocalTime()
                && time < DateTime.SpecifyKind(s.ExpirationTime, DateTimeKind.Utc).ToLocalTime()
                && (s.SessionEndedTime == null || time < s.SessionEndedTime.Value));

        /// <summary>
        /// Returns null when the fleet had no session on the instance in the window. For an
        /// ambiguous instance, samples and processes stay empty, so owners and user nodes are built
        /// from no data.
        /// </summary>
        public async Task<object?> FleetNodeDetails(string account, string region, string fleet, string instanceId, int minutes, CancellationToken ct)
        {
            var until = DateTime.Now;
            var from = until.AddMinutes(-minutes);
            var scope = await FleetSessionScope(account, region, fleet, from, until, instanceId, ct);
            if (scope.Sessions.Count == 0) return null;
            var ambiguous = scope.Ambiguous.Contains(instanceId);
            List<WorkSpaceProcess> processes = [];
            List<FleetNodeSample> samples = [];
            if (!ambiguous)
            {
                await using var db = await _factory.CreateDbContextAsync(ct);
                samples = await db.Stats.AsNoTracking().Where(s => s.InstanceId == instanceId && s.Updatetime >= from && s.Updatetime <= until)
                    .OrderByDescending(s => s.Updatetime).ThenByDescending(s => s.id)
                    .Select(s => new FleetNodeSample { InstanceId = s.InstanceId, Username = s.Username, Time = s.Updatetime, Id = s.id, Cpu = s.ProcessorInUse, Memory = s.MemoryInUse })
                    .Take(FleetSampleLimit + 1).ToListAsync(ct);
                // The limit applies before session matching, so unmatched rows still count toward
                // it.
                if (samples.Count > FleetSampleLimit) throw new FleetVisualiserLimitException();
                samples = samples.Where(s => FleetSampleMatches(scope.Sessions, s.Username, s.Time)).ToList();
                // Processes reuse the same context and the same cap as samples.
                processes = await db.WorkspaceProcesses.AsNoTracking().Where(p => p.InstanceId == instanceId && p.CreatedDate >= from && p.CreatedDate <= until)
                    .OrderByDescending(p => p.CreatedDate).ThenByDescending(p => p.Id)
                    .Take(FleetSampleLimit + 1).ToListAsync(ct);
                if (processes.Count > FleetSampleLimit) throw new FleetVisualiserLimitException();
                // Processes are matched against sessions by creation time and username, in the
                // same way as samples.
                processes = processes.Where(p => FleetSampleMatches(scope.Sessions, p.Username, p.CreatedDate)).ToList();
            }
            var owners = FleetVisualiserAggregation.Owners(processes);
            // Usernames come from the recorded sessions and not from samples, so they appear even
            // when the instance is ambiguous and has no samples.
            return new { instanceId, ambiguous, toUtc = FleetVisualiserAggregation.Utc(until), owners, fromUtc = FleetVisualiserAggregation.Utc(from),
                userNodes = FleetVisualiserAggregation.UserNodes(samples, scope.Sessions.Select(s => s.UserId), from, until, processes),
                usernames = scope.Sessions.Select(s => s.UserId).Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(u => u).ToList() };
        }
    }
}
