/*
 * Builds one day's timeline of Active, Idle, LoggedOff and Future periods for a WorkSpace from
 * agent activity events and periodic heartbeat Stat rows. ProcessData first filters and sorts both
 * inputs to the report day and may drop a leading "Activity Resumed" event. It then collects
 * StateMarker entries: an inferred start-of-day state, one marker per event, LoggedOff markers
 * where heartbeats stop, and Idle markers where heartbeats continue during a LoggedOff span. The
 * disconnect pass must run before the reconnect pass, because the reconnect pass reads the states
 * that the disconnect markers create. ResolveMarkers keeps one marker per timestamp,
 * BuildMetricsFromMarkers turns the markers into spans, and MergeAdjacentMetrics joins
 * neighbouring spans of the same type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Models;
using Models.Dto;

namespace WSM.Helpers
{
    public static class UserActivityProcessor
    {
        private const int HeartbeatMinutes = 5;

        // A new heartbeat row is created every 5 minutes while the WorkSpace is still alive.
        // Allow up to ~5 minutes of accuracy plus a little grace for clock/ DB timing differences.
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan HeartbeatGrace = TimeSpan.FromMinutes(2);

        // ~12 minutes. If the gap between stats rows exceeds this, we assume the WorkSpace was deleted/disconnected
        // in between, so gap logic should NOT stay "Idle".
        private static readonly TimeSpan DisconnectGapThreshold =
            TimeSpan.FromMinutes(10) + HeartbeatGrace;

        /// <summary>
        /// Converts enriched WorkspaceActivity rows + Stats heartbeat rows into non-overlapping
        /// time-ordered ActivityMetric rows.
        ///
        /// Day start = midnight of the report date.
        ///
        /// Important:
        /// User.Activity rows are disconnect boundaries, not reliable activity timestamps.
        /// </summary>
        public static List<ActivityMetric> ProcessData(
            DateTime reportDate,
            List<WorkspaceActivity> activities,
            List<Stat> stats,
            DateTime? nowOverride = null)
        {
            // nowOverride fixes the clock; its date decides whether the report day is "today" and
            // therefore ends at now.
            var now = nowOverride ?? DateTime.Now;

            var startOfDay = reportDate.Date;
            var endOfDay = startOfDay.AddDays(1);
            // For today the timeline stops at the current time; any other day runs to the
            // following midnight.
            var endOfPeriod = startOfDay == now.Date ? now : endOfDay;

            // A null list is treated as empty. The day range is half-open, [midnight, next
            // midnight). Sorting is required because later steps read index 0 as the earliest
            // event and compare consecutive stats.
            var dayActivities = (activities ?? new List<WorkspaceActivity>())
                .Where(a => a.ActivityTime >= startOfDay && a.ActivityTime < endOfDay)
                .OrderBy(a => a.ActivityTime)
                .ToList();

            var dayStats = (stats ?? new List<Stat>())
                .Where(s => s.Updatetime >= startOfDay && s.Updatetime < endOfDay)
                .OrderBy(s => s.Updatetime)
                .ToList();

            // This runs before the start state is inferred, so a dropped event no longer counts as
            // the first event.
            dayActivities = RemoveSuspiciousFirstEvent(startOfDay, dayActivities, dayStats);

            var markers = new List<StateMarker>();

            // First marker is only a default.
            // It must apply before the first known event, instead and from then on we derive all state transitions from timestamped markers in time order.
            var firstEventTime = dayActivities.FirstOrDefault()?.ActivityTime;

            // Heartbeats earlier than the first event show that the WorkSpace was already running
            // before it, which InferStartState uses to choose Idle.
            bool hasStatsBeforeFirstEvent =
                firstEventTime.HasValue &&
                dayStats.Any(s => s.Updatetime >= startOfDay && s.Updatetime < firstEventTime.Value);

            var infer_state_from_first_event =
                InferStartState(dayActivities, dayStats, startOfDay, hasStatsBeforeFirstEvent);

            markers.Add(
                new StateMarker(
                    startOfDay,
                    infer_state_from_first_event,
                    MarkerSource.Inferred));

            // Real events. Disconnect/logoff events are treated as hard boundaries.
            foreach (var evt in dayActivities)
            {
                // Every event becomes a marker, including a LoggedOff marker for "User Logoff";
                // this is why logoff events act as hard boundaries.
                var state = GetReportStateFromAgentEvent(evt.Activity);

                markers.Add(
                    new StateMarker(
                        evt.ActivityTime,
                        state,
                        MarkerSource.Event));
            }

            // Core Logic: If stats heartbeats stop for too long, assume disconnect/LoggedOff.
            AddInferredDisconnectMarkersFromStats(dayStats, startOfDay, endOfPeriod, markers);

            // Reconnect recovery:
            // If stats continue while the day metric is currently LoggedOff, re-enter Idle.
            // This cover example where workspace suddenly killed and recreated.
            AddReconnectMarkersFromStatsIfDisconnected(dayStats, startOfDay, endOfPeriod, markers);

            // The final resolution happens only after every marker has been added, so the
            // timestamp deduplication sees all sources together.
            var resolvedMarkers = ResolveMarkers(markers, startOfDay, endOfPeriod);
            var result = BuildMetricsFromMarkers(resolvedMarkers, startOfDay, endOfPeriod);

            // Example: if the report day is today and now is 14:30, a Future span starts at 14:30
            // and lasts 9h30m to midnight.
            if (startOfDay == now.Date && endOfPeriod < endOfDay)
            {
                result.Add(new ActivityMetric
                {
                    ActivityType = "Future",
                    ActivityStart = endOfPeriod,
                    Duration = endOfDay - endOfPeriod
                });
            }

            // Merging happens after the Future span is appended; that span has a unique type, so
            // it stays a separate entry.
            return MergeAdjacentMetrics(result);
        }

        /// <summary>
        /// A first event starting with "Activity Resumed" is kept only when at least two heartbeats
        /// fall within the 30 minutes after it. With 5-minute heartbeats a live session would
        /// normally produce about six in that window.
        /// </summary>
        private static List<WorkspaceActivity> RemoveSuspiciousFirstEvent(
            DateTime startOfDay,
            List<WorkspaceActivity> dayActivities,
            List<Stat> dayStats)
        {
            if (dayActivities.Count == 0)
            {
                return dayActivities;
            }

            var first = dayActivities[0];

            bool isSuspiciousResume =
                first.Activity?.StartsWith("Activity Resumed", StringComparison.OrdinalIgnoreCase) == true;

            if (!isSuspiciousResume)
            {
                return dayActivities;
            }

            var windowEnd = first.ActivityTime.AddMinutes(30);

            // Both ends of the window are inclusive.
            var statsInFirstWindow = dayStats.Count(s =>
                s.Updatetime >= first.ActivityTime &&
                s.Updatetime <= windowEnd);

            if (statsInFirstWindow < 2)
            {
                return dayActivities.Skip(1).ToList();
            }

            return dayActivities;
        }

        /// <summary>
        /// With no events at all, any heartbeat that day means Idle; otherwise the day starts
        /// LoggedOff. With events, the result is Idle only if heartbeats came before the first
        /// event, and LoggedOff in every other case.
        /// </summary>
        private static string InferStartState(
            List<WorkspaceActivity> dayActivities,
            List<Stat> dayStats,
            DateTime startOfDay,
            bool hasStatsBeforeFirstEvent)
        {
            if (!dayActivities.Any())
            {
                return dayStats.Any()
                    ? "Idle"
                    : "LoggedOff";
            }

            var first = dayActivities[0];
            var firstState = GetReportStateFromAgentEvent(first.Activity);

            if (hasStatsBeforeFirstEvent)
            {
                return "Idle";
            }

            if (string.Equals(firstState, "Active", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(first.Activity, "User Login", StringComparison.OrdinalIgnoreCase))
            {
                return "LoggedOff";
            }

            return "LoggedOff";
        }

        /// <summary>
        /// Adds a LoggedOff marker one heartbeat interval after the last heartbeat before each long
        /// silence. Silences are counted between consecutive stats and also from the last stat to
        /// the end of the period.
        /// </summary>
        private static void AddInferredDisconnectMarkersFromStats(
            List<Stat> dayStats,
            DateTime startOfDay,
            DateTime endOfPeriod,
            List<StateMarker> markers)
        {
            if (!dayStats.Any())
            {
                return;
            }

            // Each iteration compares stat i with stat i+1, so the loop stops one short of the
            // end. A day with a single stat only gets the trailing check below.
            for (int i = 0; i < dayStats.Count - 1; i++)
            {
                var currentStatTime = dayStats[i].Updatetime;
                var nextStatTime = dayStats[i + 1].Updatetime;
                var gap = nextStatTime - currentStatTime;

                // The gap must be strictly greater than 12 minutes. Example: stats at 09:00 and
                // 09:20 give a 20-minute gap, which places a LoggedOff marker at 09:05. A gap of
                // exactly 12 minutes adds nothing.
                if (gap > DisconnectGapThreshold)
                {
                    var inferredDisconnectTime = currentStatTime + HeartbeatInterval;

                    if (inferredDisconnectTime < endOfPeriod)
                    {
                        markers.Add(
                            new StateMarker(
                                inferredDisconnectTime,
                                "LoggedOff",
                                MarkerSource.Inferred));
                    }
                }
            }

            // For today the trailing gap is measured up to now; for past days it is measured up to
            // midnight. Example: if the last stat of a past day is at 17:00, a LoggedOff marker is
            // placed at 17:05.
            var lastStatTime = dayStats[^1].Updatetime;
            var trailingGap = endOfPeriod - lastStatTime;

            if (trailingGap > DisconnectGapThreshold)
            {
                var inferredDisconnectTime = lastStatTime + HeartbeatInterval;

                if (inferredDisconnectTime < endOfPeriod)
                {
                    markers.Add(
                        new StateMarker(
                            inferredDisconnectTime,
                            "LoggedOff",
                            MarkerSource.Inferred));
                }
            }
        }

        /// <summary>
        /// If we see a stats row while we are currently LoggedOff,
        /// it means a new connection is alive.
        ///
        /// When reaching this point, it is already past the initial default state, because the initial default state marker is the day boundary at day midnight no time.
        ///
        /// </summary>
        private static void AddReconnectMarkersFromStatsIfDisconnected(
            List<Stat> dayStats,
            DateTime startOfDay,
            DateTime endOfPeriod,
            List<StateMarker> markers)
        {
            // Walks the stats in time order and adds an Idle marker at any stat that falls inside
            // a LoggedOff span, for example at 09:20 after the inferred 09:05 disconnect.
            if (!dayStats.Any())
            {
                return;
            }

            var resolved = ResolveMarkers(markers, startOfDay, endOfPeriod);

            foreach (var stat in dayStats)
            {
                var t = stat.Updatetime;

                // For today this skips stats at or after now, which would lie outside the
                // timeline.
                if (t < startOfDay || t >= endOfPeriod)
                {
                    continue;
                }

                string stateAtT = GetStateAtTime(resolved, t);

                if (string.Equals(stateAtT, "LoggedOff", StringComparison.OrdinalIgnoreCase))
                {
                    markers.Add(
                        new StateMarker(
                            t,
                            "Idle",
                            MarkerSource.Inferred));

                    // Markers are resolved again after each insert, so the following stats see
                    // Idle and do not add more Idle markers for the same span.
                    resolved = ResolveMarkers(markers, startOfDay, endOfPeriod);
                }
            }
        }

        /// <summary>
        /// Returns the state of the last marker whose time is at or before t. The list is assumed
        /// to be sorted by time.
        /// </summary>
        private static string GetStateAtTime(List<StateMarker> resolvedMarkers, DateTime t)
        {
            // The list is never empty, because ResolveMarkers always ensures a marker at
            // startOfDay.
            var current = resolvedMarkers[0];

            for (int i = 1; i < resolvedMarkers.Count; i++)
            {
                if (resolvedMarkers[i].Time > t)
                {
                    break;
                }

                current = resolvedMarkers[i];
            }

            return current.State;
        }

        /// <summary>
        /// First deduplicate markers which has the same time. The last marker wins.
        /// Example, both a disconnect event and another event happen at the same time?
        /// Event visit should be the winner
        /// </summary>
        private static List<StateMarker> ResolveMarkers(
            List<StateMarker> markers,
            DateTime startOfDay,
            DateTime endOfPeriod)
        {
            // The upper bound is inclusive, so a marker exactly at endOfPeriod survives here but
            // later produces a zero-length span that is skipped. Sorting by Source puts Event
            // after Inferred within the same timestamp.
            var sorted = markers
                .Where(m => m.Time >= startOfDay && m.Time <= endOfPeriod)
                .OrderBy(m => m.Time)
                .ThenBy(m => m.Source)
                .ToList();

            var deduped = new List<StateMarker>();

            foreach (var group in sorted.GroupBy(m => m.Time).OrderBy(g => g.Key))
            {
                // Because of that ordering, Last() picks an Event marker over an Inferred one at
                // the same time. Among markers with the same source, the one added later wins,
                // since LINQ ordering is stable.
                var winner = group.Last();
                deduped.Add(winner);
            }

            // Ensures the first marker is at midnight, defaulting to LoggedOff, so every later
            // lookup and span has a starting state.
            if (!deduped.Any() || deduped[0].Time != startOfDay)
            {
                deduped.Insert(
                    0,
                    new StateMarker(
                        startOfDay,
                        "LoggedOff",
                        MarkerSource.Inferred));
            }

            return deduped;
        }

        /// <summary>
        /// Each marker lasts until the next marker's time, and the last one lasts until
        /// endOfPeriod. Example: markers Idle at 00:00, LoggedOff at 09:05 and Idle at 09:20, with
        /// a period end of 10:00, give spans of 9h05m, 15m and 40m.
        /// </summary>
        private static List<ActivityMetric> BuildMetricsFromMarkers(
            List<StateMarker> markers,
            DateTime startOfDay,
            DateTime endOfPeriod)
        {
            var metrics = new List<ActivityMetric>();

            for (int i = 0; i < markers.Count; i++)
            {
                var current = markers[i];

                var nextTime = i < markers.Count - 1
                    ? markers[i + 1].Time
                    : endOfPeriod;

                var duration = nextTime - current.Time;

                // Zero-length spans are dropped, such as one for a marker sitting exactly at
                // endOfPeriod.
                if (duration <= TimeSpan.Zero)
                {
                    continue;
                }

                metrics.Add(new ActivityMetric
                {
                    ActivityType = current.State,
                    ActivityStart = current.Time,
                    Duration = duration
                });
            }

            return metrics;
        }

        /// <summary>
        /// Joins consecutive entries whose types match, ignoring case. The kept entry keeps its own
        /// start and receives the summed duration. Null or empty input returns an empty list.
        /// </summary>
        public static List<ActivityMetric> MergeAdjacentMetrics(List<ActivityMetric> metrics)
        {
            var merged = new List<ActivityMetric>();

            if (metrics == null || metrics.Count == 0)
            {
                return merged;
            }

            var current = metrics[0];

            for (int i = 1; i < metrics.Count; i++)
            {
                var next = metrics[i];

                if (string.Equals(
                        next.ActivityType,
                        current.ActivityType,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Only neighbouring entries are joined: Idle, Active, Idle stays as three
                    // entries.
                    current.Duration += next.Duration;
                }
                else
                {
                    merged.Add(current);
                    current = next;
                }
            }

            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// This function only contains state that we know shows up in WorkSpacesActivity
        /// Other events are ignored
        /// </summary>
        private static string GetReportStateFromAgentEvent(string activityDescription)
        {
            // A blank description and any text not listed below both map to Active.
            if (string.IsNullOrWhiteSpace(activityDescription))
            {
                return "Active";
            }

            if (activityDescription.Equals("User Logoff", StringComparison.OrdinalIgnoreCase))
            {
                return "LoggedOff";
            }

            if (activityDescription.Equals("User Login", StringComparison.OrdinalIgnoreCase))
            {
                return "Active";
            }

            if (activityDescription.Equals("idle detected", StringComparison.OrdinalIgnoreCase))
            {
                return "Idle";
            }

            if (activityDescription.StartsWith("Activity Resumed", StringComparison.OrdinalIgnoreCase))
            {
                return "Active";
            }

            return "Active";
        }

        /// <summary>
        /// The numeric values set the tie-break order in ResolveMarkers: Event (1) sorts after
        /// Inferred (0) and so wins at equal times.
        /// </summary>
        private enum MarkerSource
        {
            Inferred = 0,
            Event = 1
        }

        /// <summary>
        /// Time is when the state starts, State is a report type string, and Source decides which
        /// marker wins a timestamp tie.
        /// </summary>
        private sealed record StateMarker(
            DateTime Time,
            string State,
            MarkerSource Source);
    }
}
