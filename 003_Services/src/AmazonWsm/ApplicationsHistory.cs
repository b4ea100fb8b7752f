/*
 * Plain data shapes for application streaming usage history, dashboard totals, per-user cost,
 * activity timelines and a live fleet view of instances, users and process samples, plus one
 * routing helper. Collection and summary properties start as empty instances, so callers can add
 * to them without null checks; other reference properties stay null until set. FleetLiveRouting
 * ties a live agent sample back to at most one known session. FleetVisualiserLimitException
 * carries a fixed message asking for a shorter window.
 */
using Models;

namespace Services.AmazonWsm;

public class ApplicationsHistory
{
    public int Days { get; set; }
    public int Page { get; set; }
    public int Total { get; set; }
    public int Users { get; set; }
    public double Hours { get; set; }
    public string Search { get; set; }
    public string Account { get; set; }
    public string Region { get; set; }
    public string Fleet { get; set; }
    public string UserId { get; set; }
    public ApplicationsUsageSummary ApplicationUsage { get; set; } = new();
    public List<AppStreamSession> Sessions { get; set; } = [];
    public List<ApplicationDailyUsage> Daily { get; set; } = [];
    public List<ApplicationUserUsage> TopUsers { get; set; } = [];
}

public class ApplicationDailyUsage
{
    public DateTime Date { get; set; }
    public int Sessions { get; set; }
}

public class ApplicationUserUsage
{
    public string UserId { get; set; }
    public int Sessions { get; set; }
    public double Hours { get; set; }
}

public class ApplicationsDashboard
{
    public ApplicationsInventory Inventory { get; set; }
    public ApplicationsUsageSummary ApplicationUsage { get; set; } = new();
    public ApplicationsCosts Costs { get; set; }
}

public class ApplicationsCosts
{
    public DateTime Today { get; set; }
    public decimal TodayUsd { get; set; }
    public decimal WeekUsd { get; set; }
    public decimal MonthUsd { get; set; }
    public int UnpricedSessions { get; set; }
}

public class ApplicationsUserDetails
{
    public ApplicationsHistory History { get; set; }
    public AppStreamSession Selected { get; set; }
    public string LiveSessionId { get; set; }
    public HashSet<int> SessionsWithCrashes { get; set; } = [];
}

public class ApplicationsUserCost
{
    public AppStreamSession Session { get; set; }
    public int Days { get; set; }
    /// <summary>
    /// HourlyRateUsd and SessionCostUsd are nullable, so a missing price can be told apart from
    /// zero, while UserCostUsd is a plain decimal that defaults to 0.
    /// </summary>
    public decimal? HourlyRateUsd { get; set; }
    public decimal? SessionCostUsd { get; set; }
    public decimal UserCostUsd { get; set; }
    public int UnpricedSessions { get; set; }
}

public class ApplicationsStats
{
    public bool Truncated { get; set; }
    public List<Stat> Samples { get; set; } = [];
}

public class ApplicationsActivity
{
    public int Total { get; set; }
    public int Page { get; set; }
    public DateTime WindowStart { get; set; }
    public DateTime WindowEnd { get; set; }
    public bool TimelineUnavailable { get; set; }
    public List<WorkspaceActivity> Events { get; set; } = [];
    public List<WorkspaceActivity> TimelineEvents { get; set; } = [];
    public List<Stat> TimelineStats { get; set; } = [];
    public List<Models.Dto.ActivityMetric> Timeline { get; set; } = [];
}

public sealed class FleetLiveUser
{
    public string? Username { get; set; }
    public DateTime? StartUtc { get; set; }
}

public sealed class FleetLiveInstance
{
    public string? InstanceId { get; set; }
    public string? InstanceType { get; set; }
    public bool Ambiguous { get; set; }
    public List<FleetLiveUser> UserNodes { get; set; } = [];
}

public sealed class FleetLiveTopology
{
    public string? Account { get; set; }
    public string? Region { get; set; }
    public string? Fleet { get; set; }
    public DateTime CheckedUtc { get; set; }
    public List<FleetLiveInstance> Nodes { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

public static class FleetLiveRouting
{
    /// <summary>
    /// Matches a live agent sample to one session. The sample must name an instance and a user and
    /// be fresh, and the instance must belong to a single account, region and fleet. Null means
    /// there is no confident match.
    /// </summary>
    public static ApplicationSession? FindSession(
        IEnumerable<ApplicationSession> sessions,
        Models.Dto.LiveAgentStats stats,
        DateTime now)
    {
        // The stats?. guard covers a null stats object; the explicit InstanceId null check is also
        // covered by IsNullOrWhiteSpace.
        if (stats?.InstanceId is null || string.IsNullOrWhiteSpace(stats.InstanceId) ||
            string.IsNullOrWhiteSpace(stats.Username))
            return null;

        // The sample timestamp is relabelled as UTC without conversion, and DateTime comparisons
        // ignore Kind, so now should already be UTC. The window is open on the old end and closed
        // on the new: with now at 12:00:00, 11:59:00 is rejected, 11:59:01 and 12:00:30 pass, and
        // 12:00:31 is rejected.
        var timestamp = DateTime.SpecifyKind(stats.TimestampUtc, DateTimeKind.Utc);
        if (timestamp <= now.AddSeconds(-60) || timestamp > now.AddSeconds(30))
            return null;

        var instance = sessions
            .Where(s => string.Equals(s.Session.InstanceId, stats.InstanceId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero matching sessions give a count of 0 and also return null. When the same instance id
        // appears under two fleets, regions or accounts the count is 2, and the sample is dropped
        // rather than guessed.
        if (instance.Select(s => (s.Account, s.Region, s.Session.FleetName)).Distinct().Count() != 1)
            return null;

        // The user match ignores case. A missing StartTime or MaxExpirationTime leaves that side
        // of the range open, and both bounds are inclusive. If several sessions qualify, the first
        // in enumeration order wins.
        return instance.FirstOrDefault(s =>
            string.Equals(s.Session.UserId, stats.Username, StringComparison.OrdinalIgnoreCase) &&
            (!s.Session.StartTime.HasValue || timestamp >= DateTime.SpecifyKind(s.Session.StartTime.Value, DateTimeKind.Utc)) &&
            (!s.Session.MaxExpirationTime.HasValue || timestamp <= DateTime.SpecifyKind(s.Session.MaxExpirationTime.Value, DateTimeKind.Utc)));
    }
}

public sealed class FleetVisualiserLimitException : Exception
{
    /// <summary>
    /// The message is fixed, asks for a shorter window and carries no inner exception.
    /// </summary>
    public FleetVisualiserLimitException()
        : base("Too much telemetry for this window. Select a shorter window to view complete results.") { }
}

public sealed class FleetNodeSample
{
    public string InstanceId { get; set; }
    public string Username { get; set; }
    public DateTime Time { get; set; }
    public int Id { get; set; }
    public long PhysicalMemory { get; set; }
    public double Cpu { get; set; }
    public double Memory { get; set; }
}

public sealed class FleetNodePoint
{
    public DateTime TimeUtc { get; set; }
    public double? Cpu { get; set; }
    public double? Memory { get; set; }
}

public sealed class FleetNode
{
    public string InstanceId { get; set; }
    public int Users { get; set; }
    public long? MemoryCapacityBytes { get; set; }
    public double? Cpu { get; set; }
    public double? Memory { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public bool Ambiguous { get; set; }
    public List<FleetNodePoint> Trend { get; set; } = [];
}

public sealed class FleetProcessOwner
{
    public string Username { get; set; }
    public double Cpu { get; set; }
    public double MemoryBytes { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public List<FleetCapturedProcess> Processes { get; set; } = [];
}

public sealed class FleetUserNode
{
    public string Username { get; set; }
    public double? Cpu { get; set; }
    public double? Memory { get; set; }
    public bool IsStale { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? ProcessLastSeenUtc { get; set; }
    public List<FleetNodePoint> Trend { get; set; } = [];
    public List<FleetCapturedProcess> Processes { get; set; } = [];
}

public sealed class FleetCapturedProcess
{
    public string Name { get; set; }
    public double Cpu { get; set; }
    public long MemoryBytes { get; set; }
    public int Count { get; set; }
}
