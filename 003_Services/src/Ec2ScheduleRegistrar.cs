/*
 * Turns an EC2 schedule into Hangfire recurring jobs that start and stop one instance through
 * IEc2PowerService. Apply resolves the time zone first. A disabled schedule then loses all six of
 * its jobs. An enabled one gets, for each of weekday, Saturday and Sunday, its start and stop jobs
 * added or replaced where a time is set and removed where it is null. JobId builds every ID, so
 * Apply and RemoveAll address the same jobs.
 */
using Models;
using Services.Interfaces;

/// <summary>
/// Translates an <see cref="Ec2Schedule"/> row into the three recurring
/// Hangfire jobs (start/stop for weekday, saturday, sunday). Idempotent — call after every save.
/// </summary>
public static class Ec2ScheduleRegistrar
{
    public static void Apply(Ec2Schedule s)
    {
        var tz = ResolveTimeZone(s.TimeZoneId);

        if (!s.Enabled)
        {
            // A disabled schedule keeps no jobs, and its stored times are ignored.
            RemoveAll(s.InstanceId);
            return;
        }

        UpsertStartStop(s.InstanceId, "weekday",  s.WeekdayStart,  s.WeekdayStop,  "MON-FRI", tz);
        UpsertStartStop(s.InstanceId, "saturday", s.SaturdayStart, s.SaturdayStop,  "SAT",     tz);
        UpsertStartStop(s.InstanceId, "sunday",   s.SundayStart,   s.SundayStop,    "SUN",     tz);
    }

    public static void RemoveAll(string instanceId)
    {
        RemoveIfExists(JobId(instanceId, "start", "weekday"));
        RemoveIfExists(JobId(instanceId, "stop",  "weekday"));
        RemoveIfExists(JobId(instanceId, "start", "saturday"));
        RemoveIfExists(JobId(instanceId, "stop",  "saturday"));
        RemoveIfExists(JobId(instanceId, "start", "sunday"));
        RemoveIfExists(JobId(instanceId, "stop",  "sunday"));
    }

    private static void UpsertStartStop(
        string instanceId, string scope,
        TimeSpan? start, TimeSpan? stop,
        string cronDays, TimeZoneInfo tz)
    {
        var startId = JobId(instanceId, "start", scope);
        if (start.HasValue)
        {
            // This is a five-field cron of minute, hour, any day, any month and the scope's days,
            // so 07:30 on weekdays gives "30 7 * * MON-FRI". Seconds and any day part of the
            // TimeSpan are dropped.
            var cron = $"{start.Value.Minutes} {start.Value.Hours} * * {cronDays}";
            Hangfire.RecurringJob.AddOrUpdate<IEc2PowerService>(startId,
                svc => svc.StartAsync(instanceId), cron, tz);
        }
        else
        {
            Hangfire.RecurringJob.RemoveIfExists(startId);
        }

        var stopId = JobId(instanceId, "stop", scope);
        if (stop.HasValue)
        {
            var cron = $"{stop.Value.Minutes} {stop.Value.Hours} * * {cronDays}";
            Hangfire.RecurringJob.AddOrUpdate<IEc2PowerService>(stopId,
                svc => svc.StopAsync(instanceId), cron, tz);
        }
        else
        {
            Hangfire.RecurringJob.RemoveIfExists(stopId);
        }
    }

    private static void RemoveIfExists(string recurringJobId)
        => Hangfire.RecurringJob.RemoveIfExists(recurringJobId);

    /// <summary>
    /// Adding and removing share this format, so changing it leaves jobs already stored under the
    /// old IDs out of reach of RemoveAll.
    /// </summary>
    private static string JobId(string instanceId, string action, string scope)
        => $"ec2:{instanceId}:{action}:{scope}";

    private static TimeZoneInfo ResolveTimeZone(string? tzId)
    {
        if (string.IsNullOrWhiteSpace(tzId))
            return TimeZoneInfo.Local;

        // Stored values are IANA names: try the converted Windows ID first, then the name as stored.
        try { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneConverter.TZConvert.IanaToWindows(tzId)); }
        catch { /* fall through */ }

        // If that fails, the ID is tried as stored, and then the server's local zone is used, so a
        // bad ID never throws.
        try { return TimeZoneInfo.FindSystemTimeZoneById(tzId); }
        catch { return TimeZoneInfo.Local; }
    }
}
