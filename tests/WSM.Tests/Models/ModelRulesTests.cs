/*
 * Unit tests for model-layer rules: a CPU advisor rule fed synthetic metric series, a passphrase
 * string cipher, stopped-instance hour totals from pool history, two next-week session forecasters
 * and a region-to-time-zone map. Every input is built in memory, so these tests need no database
 * or host and share no state.
 */
using Models;
using Models.Encryption;
using Models.Pools;
using Models.SessionPrediction;
using Models.WorkspaceAdvisor;
using Models.WorkspaceAdvisor.Rules;

namespace WSM.Tests.Models;

public class ModelRulesTests
{
    /// <summary>
    /// Builds a percent series with one point per value, in the order given, five minutes apart
    /// from now.
    /// </summary>
    private static MetricSeries Series(string name, params double[] values) => new()
    {
        MetricName = name,
        Unit = "Percent",
        Points = values.Select((v, i) => new MetricPoint { TimestampUtc = DateTimeOffset.UtcNow.AddMinutes(5 * i), Value = v }).ToList()
    };

    /// <summary>
    /// Runs the CPU rule with only a CPUUsage series, no contributors and default options, and
    /// materialises the issues so Single and Empty can inspect them.
    /// </summary>
    private static List<WorkSpaceAdvisorIssue> Cpu(params double[] values) =>
        new CpuUsageRule().Evaluate(
            new Dictionary<string, MetricSeries> { ["CPUUsage"] = Series("CPUUsage", values) },
            new List<AdvisorContributor>(),
            new WorkSpaceAdvisorOptions()).ToList();

    [Fact]
    public void CpuRule_GradesSustainedCriticalHighAndSingleSpike()
    {
        // Two consecutive points at 95 followed by low values must yield exactly one Critical
        // issue; the same shape at 80 drops to High.
        Assert.Equal(AdvisorSeverity.Critical, Cpu(95, 95, 10, 10, 10).Single().Severity);
        Assert.Equal(AdvisorSeverity.High, Cpu(80, 80, 10, 10, 10).Single().Severity);
        // A single 95 among ten points grades Medium, while low values or a missing CPUUsage
        // series yield no issue at all.
        Assert.Equal(AdvisorSeverity.Medium, Cpu(95, 10, 10, 10, 10, 10, 10, 10, 10, 10).Single().Severity);
        Assert.Empty(Cpu(10, 20, 30));
        Assert.Empty(new CpuUsageRule().Evaluate(new Dictionary<string, MetricSeries>(), new List<AdvisorContributor>(), new WorkSpaceAdvisorOptions()));
    }

    [Fact]
    public void StringCipher_RoundTripsWithFreshSaltAndRejectsWrongPassphrase()
    {
        // Encrypting the same text twice with one passphrase must give different outputs, and each
        // must still decrypt to the original.
        var first = StringCipher.Encrypt("s3cret value", "pass-phrase");
        var second = StringCipher.Encrypt("s3cret value", "pass-phrase");

        Assert.NotEqual(first, second);
        Assert.Equal("s3cret value", StringCipher.Decrypt(first, "pass-phrase"));
        string wrong;
        try { wrong = StringCipher.Decrypt(first, "other"); } catch (Exception) { wrong = null; }
        Assert.NotEqual("s3cret value", wrong);
    }

    [Fact]
    public void StoppedInstances_RoundPerHourBeforeSummingTheDay()
    {
        var day = new DateTime(2026, 3, 2);
        // 09:00 has 7 stopped windows (35 min, rounds to 1 h); 10:00 has 5 (25 min, rounds to 0).
        var logs = Enumerable.Range(0, 7).Select(i => new WorkSpacePoolHistory { Date = day.AddHours(9).AddMinutes(i), ActualUserSessions = 2, ActiveUserSessions = 1 })
            .Concat(Enumerable.Range(0, 5).Select(i => new WorkSpacePoolHistory { Date = day.AddHours(10).AddMinutes(i), ActualUserSessions = 1, ActiveUserSessions = 0 }))
            .ToList();

        var calculation = new StoppedInstanceCalculation();

        // Hour 09:00 contributes 1 and 10:00 contributes 0, so the day totals 1. The flat list
        // holds that single total. Empty input gives an empty dictionary, and null input gives
        // null.
        Assert.Equal(1, calculation.CalculateStoppedInstanceHoursPerDay(logs)[day]);
        Assert.Equal(1d, calculation.CalculateStoppedInstanceHours(logs).Single());
        Assert.Empty(calculation.CalculateStoppedInstanceHoursPerDay(new List<WorkSpacePoolHistory>()));
        Assert.Null(calculation.CalculateStoppedInstanceHours(null));
    }

    [Fact]
    public void SessionPrediction_FollowsWeekdayPatternAndTrend()
    {
        // Four full weeks ending yesterday: weekdays 10 sessions, weekends 2, steady.
        var start = DateTime.Today.AddDays(-28);
        var days = Enumerable.Range(0, 28).Select(i => start.AddDays(i))
            .Select(d => new SessionCount { Date = d, Count = d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? 2 : 10 })
            .ToList();

        var prediction = new SessionPredictionEngine(days).PredictNextWeek();

        // Seven predictions are expected, starting on Monday, with weekdays at 10 and the weekend
        // at 2.
        Assert.Equal(7, prediction.Count);
        Assert.Equal(DayOfWeek.Monday, prediction[0].Date.DayOfWeek);
        Assert.Equal(new[] { 10, 10, 10, 10, 10, 2, 2 }, prediction.Select(x => x.Count));

        // Five days of history, no full week: each weekday seen keeps its count, the others get none.
        var few = Enumerable.Range(1, 5).Select(i => new SessionCount { Date = DateTime.Today.AddDays(-i), Count = 6 }).ToList();
        // With under a week of history, a weekday present in the five days keeps its count of 6,
        // and every other weekday is predicted as 0.
        Assert.All(new SessionPredictionEngine(few).PredictNextWeek(),
            p => Assert.Equal(few.Any(d => d.Date.DayOfWeek == p.Date.DayOfWeek) ? 6 : 0, p.Count));
    }

    [Fact]
    public void SessionPredictionML_ContinuesAWeeklyCycle()
    {
        // Six weeks of daily counts follow a sine with a seven-day period, centred on 20 with
        // amplitude 8.
        var history = Enumerable.Range(0, 42)
            .Select(i => new TrainingSessionCount { Date = DateTime.Today.AddDays(i - 42), Count = (float)(20 + 8 * Math.Sin(2 * Math.PI * i / 7)) })
            .ToList();

        var forecast = new PredictionEngineML(history).PredictNextWeek();

        Assert.Equal(7, forecast.Count);
        for (var i = 0; i < forecast.Count; i++)
        {
            // The expected values continue the same sine at indexes 42 to 48, with a tolerance of
            // two below and one above.
            var expected = 20 + 8 * Math.Sin(2 * Math.PI * (42 + i) / 7);
            Assert.InRange(forecast[i].Count, expected - 2, expected + 1);
        }
    }

    [Fact]
    public void RegionTimeZones_MapKnownRegionsAndFallBackToUtcForUnknown()
    {
        // A known region maps to its IANA zone name, and an unrecognised one falls back to UTC.
        Assert.Equal("Europe/London", AwsRegionTimeZones.GetIanaTz("eu-west-2"));
        Assert.Equal("UTC", AwsRegionTimeZones.GetIanaTz("nowhere-1"));
    }
}
