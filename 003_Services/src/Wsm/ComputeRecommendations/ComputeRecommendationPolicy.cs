/*
 * Decides from recent CPU and memory samples whether a compute resource runs hot or cold, and
 * whether to recommend another compute type. CalculateRecentAverage averages the newest samples.
 * Evaluate classifies that average and advances a signed alert streak, which the caller stores and
 * passes back on each run. It sets ShouldRecommend once the streak reaches 25 in either direction
 * and seven days have passed since the last recommendation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Api.PostProcessing;
using Wsm.ComputeRecommendations;

namespace Wsm.ComputeRecommendations;

/// <summary>
/// Shared policy for utilisation classification and compute type recommendations.
/// </summary>
public sealed class ComputeRecommendationPolicy : IComputeRecommendationPolicy
{
    public const int MaximumSamples = 25;
    public const int RecommendationThreshold = 25;

    public static readonly TimeSpan StatsWindow = TimeSpan.FromHours(2);
    public static readonly TimeSpan RecommendationCooldown = TimeSpan.FromDays(7);

    public UsageAverage? CalculateRecentAverage(IEnumerable<UsageSample> samples, DateTime now)
    {
        var cutoff = now.Subtract(StatsWindow);
        // Only samples from the two hours up to now are kept, newest first and capped at 25, and
        // samples dated after now are excluded. With none in the window the result is null, not a
        // zero average.
        var recentSamples = samples
            .Where(x => x.UpdateTime >= cutoff && x.UpdateTime <= now)
            .OrderByDescending(x => x.UpdateTime)
            .Take(MaximumSamples)
            .ToArray();

        if (recentSamples.Length == 0)
        {
            return null;
        }

        return new UsageAverage(
            recentSamples.Average(x => x.MemoryInUse),
            recentSamples.Average(x => x.ProcessorInUse),
            recentSamples.Length);
    }

    public UtilisationState Classify(UsageAverage average, UtilisationThresholds thresholds)
    {
        // Hot wins over Cold, so one high metric makes Hot even if the other is low. A null
        // threshold makes its comparison false, so a null high threshold never triggers Hot and a
        // null low threshold blocks Cold.
        if (average.ProcessorInUse >= thresholds.HighProcessor || average.MemoryInUse >= thresholds.HighMemory)
        {
            return UtilisationState.Hot;
        }

        if (average.ProcessorInUse <= thresholds.LowProcessor && average.MemoryInUse <= thresholds.LowMemory)
        {
            return UtilisationState.Cold;
        }

        return UtilisationState.Normal;
    }

    public RecommendationEvaluation Evaluate(
        UsageAverage average,
        UtilisationThresholds thresholds,
        int currentAlertCount,
        DateTime? lastRecommendationTime,
        DateTime now)
    {
        var state = Classify(average, thresholds);
        var updatedAlertCount = UpdateAlertCount(currentAlertCount, state);

        var hasThresholdBreach =
            (state == UtilisationState.Hot && updatedAlertCount >= RecommendationThreshold) ||
            (state == UtilisationState.Cold && updatedAlertCount <= -RecommendationThreshold);

        if (!hasThresholdBreach)
        {
            return new RecommendationEvaluation(
                state,
                updatedAlertCount,
                ThresholdReached: false,
                CooldownHasElapsed(lastRecommendationTime, now),
                ShouldRecommend: false);
        }

        // A breach always reports the threshold reached and returns count zero, even inside the
        // cooldown; ShouldRecommend is true only once the cooldown has elapsed.
        var cooldownHasElapsed = CooldownHasElapsed(lastRecommendationTime, now);
        return new RecommendationEvaluation(
            state,
            UpdatedAlertCount: 0,
            ThresholdReached: true,
            cooldownHasElapsed,
            ShouldRecommend: cooldownHasElapsed);
    }

    /// <summary>
    /// With no earlier recommendation the cooldown counts as elapsed, and the bound is inclusive,
    /// so exactly seven days later qualifies.
    /// </summary>
    public bool CooldownHasElapsed(DateTime? lastRecommendationTime, DateTime now) =>
        !lastRecommendationTime.HasValue || now - lastRecommendationTime.Value >= RecommendationCooldown;

    public ComputeTypeRecommendation GetComputeTypeRecommendation(string originalType, UtilisationState state) =>
        ComputeTypeRecommendationMapper.Get(originalType, state);

    /// <summary>
    /// A positive count holds consecutive Hot runs and a negative one consecutive Cold runs. A
    /// change of state restarts the count at 1 or -1, and Normal resets it to 0. A Hot run from 24
    /// gives 25, which is a breach.
    /// </summary>
    private static int UpdateAlertCount(int currentAlertCount, UtilisationState state) => state switch
    {
        UtilisationState.Hot => currentAlertCount > 0 ? currentAlertCount + 1 : 1,
        UtilisationState.Cold => currentAlertCount < 0 ? currentAlertCount - 1 : -1,
        _ => 0
    };
}
