/*
 * Holds the shapes of an application usage report over a window of days: overall totals,
 * per-application rankings with share, daily per-process focus points and paging. It also turns a
 * focus-seconds total into a short duration label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Services.AmazonWsm
{
    public class ApplicationsUsageSummary
    {
        public int Days { get; set; }
        public DateTime WindowStartUtc { get; set; }
        public decimal FocusSeconds { get; set; }
        public int Applications { get; set; }
        public int Users { get; set; }
        public int Sessions { get; set; }
        public DateTime? LastReceivedUtc { get; set; }
        public List<ApplicationUsageRanking> TopApplications { get; set; } = new List<ApplicationUsageRanking>();
        public List<ApplicationUsageDailyPoint> DailyApplications { get; set; } = new List<ApplicationUsageDailyPoint>();
        /// <summary>
        /// Paging defaults to the first page of ten entries.
        /// </summary>
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }

    public class ApplicationUsageDailyPoint
    {
        public DateTime Date { get; set; }
        public string ProcessName { get; set; }
        public decimal FocusSeconds { get; set; }
    }

    public class ApplicationUsageRanking
    {
        public string ProcessName { get; set; }
        public decimal FocusSeconds { get; set; }
        public int Users { get; set; }
        public decimal SharePercent { get; set; }
    }

    public static class ApplicationUsageDuration
    {
        /// <summary>
        /// Drops the fraction, then the largest nonzero unit picks a pattern of at most three
        /// units; e.g. 90061.7 floors to 90061, giving "1d 1h 1m" with the leftover 1 second
        /// dropped.
        /// </summary>
        public static string Format(decimal seconds)
        {
            // Zero and negative totals both render as "0s".
            if (seconds <= 0)
            {
                return "0s";
            }

            // A positive value under one second would otherwise floor to zero and show as "0s".
            if (seconds < 1)
            {
                return "<1s";
            }

            decimal wholeSeconds = decimal.Floor(seconds);
            decimal days = decimal.Floor(wholeSeconds / (24 * 60 * 60));
            decimal hours = decimal.Floor((wholeSeconds % (24 * 60 * 60)) / (60 * 60));
            decimal minutes = decimal.Floor((wholeSeconds % (60 * 60)) / 60);
            decimal remainderSeconds = wholeSeconds % 60;

            if (days > 0)
            {
                // N0 adds the culture's group separators when the day count is large.
                return string.Format(
                    CultureInfo.CurrentCulture,
                    "{0:N0}d {1:0}h {2:0}m",
                    days,
                    hours,
                    minutes);
            }

            // Seconds are omitted at this scale, e.g. 3725 gives "1h 2m".
            if (hours > 0)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0:0}h {1:0}m", hours, minutes);
            }

            if (minutes > 0)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0:0}m {1:0}s", minutes, remainderSeconds);
            }

            return string.Format(CultureInfo.CurrentCulture, "{0:0}s", remainderSeconds);
        }
    }
}
