/*
 * Turns an activity window into a day-by-day list of activity spans for a timeline. The window is
 * cut at midnight boundaries. Each day's events and stats go to UserActivityProcessor.ProcessData,
 * and the segments it returns are clipped to that day's part of the window.
 */
using Models;
using Models.Dto;

namespace WSM.Helpers;

public static class ApplicationsActivityTimeline
{
    public static List<ActivityMetric> Build(Services.AmazonWsm.ApplicationsActivity model)
    {
        var result = new List<ActivityMetric>();
        // No timeline, or an empty or inverted window, yields an empty list rather than an error.
        if (model.TimelineUnavailable || model.WindowEnd <= model.WindowStart)
            return result;

        // Starts at the date of WindowStart, so a window from 22:00 to 03:00 the next day gives
        // two slices: 22:00–24:00 and 00:00–03:00.
        for (var day = model.WindowStart.Date; day < model.WindowEnd; day = day.AddDays(1))
        {
            var nextDay = day.AddDays(1);
            var start = model.WindowStart > day ? model.WindowStart : day;
            var end = model.WindowEnd < nextDay ? model.WindowEnd : nextDay;
            var events = model.TimelineEvents.Where(x => x.ActivityTime >= day && x.ActivityTime < nextDay).ToList();
            var stats = model.TimelineStats.Where(x => x.Updatetime >= day && x.Updatetime < nextDay).ToList();
            // A day with neither events nor stats becomes one Unknown span covering its whole
            // slice.
            if (events.Count == 0 && stats.Count == 0)
            {
                result.Add(new ActivityMetric { ActivityType = "Unknown", ActivityStart = start, Duration = end - start });
                continue;
            }
            foreach (var segment in UserActivityProcessor.ProcessData(day, events, stats, model.WindowEnd))
            {
                var segmentStart = segment.ActivityStart > start ? segment.ActivityStart : start;
                var segmentEnd = segment.ActivityStart + segment.Duration;
                if (segmentEnd > end) segmentEnd = end;
                // Segments are clipped on both ends to the slice, and spans that end up empty or
                // are marked Future are dropped.
                if (segmentEnd > segmentStart && segment.ActivityType != "Future")
                    result.Add(new ActivityMetric { ActivityType = segment.ActivityType, ActivityStart = segmentStart, Duration = segmentEnd - segmentStart });
            }
        }
        return result;
    }
}
