using Models;
using Models.AnomalyDetection;

namespace Services.AnomalyDetection;

/// <summary>
/// How each detected metric is read from its 15-minute aggregate and which way is bad. The value
/// of a window is the one the aggregators compute their delta from: the median for CPU and RAM
/// (%), the lowest free space for the disks (GB). Baselines, cohort bands and detectors all use
/// this value, so they compare like with like.
/// </summary>
public static class AnomalyMetricProfile
{
    public static readonly TimeSpan WindowLength = TimeSpan.FromMinutes(15);

    /// <summary>
    /// True when a value above normal is the anomaly (CPU, RAM); false when a value below normal
    /// is (free disk space).
    /// </summary>
    public static bool HighIsBad(string metric) =>
        metric != AnomalyMetrics.RootFreeGb && metric != AnomalyMetrics.UserFreeGb;

    /// <summary>
    /// Smallest dispersion a baseline may have, so a workspace that sat at exactly 20% CPU all
    /// week does not raise an alert at 21%: 5 points for percentages, 1 GB for disks.
    /// </summary>
    public static double MinSigma(string metric) => HighIsBad(metric) ? 5.0 : 1.0;

    public static decimal WindowValue(string metric, AnomalyMetricAggregated a) =>
        HighIsBad(metric) ? a.P50 : a.Min;

    /// <summary>Start of the 15-minute window holding the given time, e.g. 10:22 gives 10:15.</summary>
    public static DateTime WindowStart(DateTime utc) =>
        new DateTime(utc.Ticks - utc.Ticks % WindowLength.Ticks, DateTimeKind.Utc);

    /// <summary>0..167 counted from Monday 00:00 UTC, so Wednesday 05:00 is 2*24+5 = 53.</summary>
    public static byte HourOfWeek(DateTime utc) =>
        (byte)(((int)utc.DayOfWeek + 6) % 7 * 24 + utc.Hour);

    /// <summary>
    /// 1 = info, 2 = warn, 3 = critical, from how many dispersions the value is past the centre.
    /// Below <see cref="InfoScore" /> it is not an anomaly at all.
    /// </summary>
    public const double InfoScore = 3.0;
    public const double WarnScore = 4.5;
    public const double CriticalScore = 6.0;

    public static byte Severity(double score) =>
        score >= CriticalScore ? (byte)3 : score >= WarnScore ? (byte)2 : (byte)1;

    public static string SeverityName(byte severity) =>
        severity switch { 3 => "Critical", 2 => "Warning", 1 => "Info", _ => severity.ToString() };
}
