using System.Globalization;
using System.Text.RegularExpressions;
using Models.AnomalyDetection;

namespace Services.AnomalyDetection;

/// <summary>
/// Decides whether a suppression rule covers an alert. A rule applies while it is Active and not
/// past ExpiresUtc. Null or "*" in DirectoryId and InstanceId, and a null Metric, match anything;
/// Contains and ProcessName must appear (ignoring case) in the alert's instance, workspace id,
/// user, metric or evidence; Cron ("Mon-Fri 03:00-04:00", "Sat,Sun", "22:00-02:00") must cover
/// the detection time on the server's clock. A Cron that cannot be read matches nothing, so a
/// mistyped rule hides no alerts.
/// </summary>
public static class AnomalySuppressorMatcher
{
    private static readonly string[] Days = { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };
    private static readonly Regex TimeRange = new(@"^(\d{1,2}):(\d{2})-(\d{1,2}):(\d{2})$");

    public static bool IsLive(AnomalySuppressor s, DateTime nowUtc) =>
        s.Active && (s.ExpiresUtc == null || s.ExpiresUtc > nowUtc);

    public static bool Matches(AnomalySuppressor s, AnomalyAlert alert, string directoryId, DateTime nowUtc)
    {
        if (!IsLive(s, nowUtc))
            return false;

        if (!Wildcard(s.DirectoryId) && !string.Equals(s.DirectoryId, directoryId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!Wildcard(s.InstanceId) && !string.Equals(s.InstanceId.Trim(), alert.InstanceId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(s.Metric) && !string.Equals(s.Metric.Trim(), alert.Metric, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(s.Contains) && !RowContains(alert, s.Contains.Trim()))
            return false;

        if (!string.IsNullOrWhiteSpace(s.ProcessName) && !RowContains(alert, s.ProcessName.Trim()))
            return false;

        if (!string.IsNullOrWhiteSpace(s.Cron) && !CronCovers(s.Cron, alert.DetectedUtc.ToLocalTime()))
            return false;

        return true;
    }

    private static bool Wildcard(string value) => string.IsNullOrWhiteSpace(value) || value.Trim() == "*";

    private static bool RowContains(AnomalyAlert a, string text) =>
        new[] { a.InstanceId, a.WorkSpId, a.Username, a.Metric, a.EvidenceJson }
            .Any(v => v != null && v.Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Day part: "*", a day ("Mon"), a range ("Mon-Fri", may wrap: "Fri-Mon") or a comma list of
    /// those. Time part: "HH:mm-HH:mm", end excluded, wrapping past midnight when end &lt;= start.
    /// Either part may be left out.
    /// </summary>
    public static bool CronCovers(string cron, DateTime local)
    {
        bool? dayOk = null, timeOk = null;
        foreach (var part in cron.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var m = TimeRange.Match(part);
            if (m.Success)
            {
                var from = new TimeSpan(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), 0);
                var to = new TimeSpan(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), 0);
                var t = local.TimeOfDay;
                timeOk = from < to ? t >= from && t < to : t >= from || t < to;
                continue;
            }

            var day = ((int)local.DayOfWeek + 6) % 7;
            var any = false;
            foreach (var item in part.ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (item == "*") { any = true; continue; }
                var ends = item.Split('-');
                var a = Array.IndexOf(Days, ends[0].Length >= 3 ? ends[0][..3] : ends[0]);
                var b = ends.Length > 1 ? Array.IndexOf(Days, ends[1].Length >= 3 ? ends[1][..3] : ends[1]) : a;
                if (a < 0 || b < 0 || ends.Length > 2)
                    return false;
                if (a <= b ? day >= a && day <= b : day >= a || day <= b)
                    any = true;
            }
            dayOk = (dayOk ?? true) && any;
        }

        return (dayOk ?? true) && (timeOk ?? true) && (dayOk != null || timeOk != null);
    }
}
