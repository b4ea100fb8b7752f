/*
 * Declares a policy that averages recent usage, classifies it against thresholds, and maps that
 * state to a compute type.
 */
namespace Wsm.ComputeRecommendations;

public enum UtilisationState
{
    Normal,
    Hot,
    Cold
}

public interface IComputeRecommendationPolicy
{
    UsageAverage CalculateRecentAverage(IEnumerable<UsageSample> samples, DateTime now);

    UtilisationState Classify(UsageAverage average, UtilisationThresholds thresholds);

    /// <summary>
    /// Unlike Classify, this also takes the current alert count and an optional last recommendation
    /// time.
    /// </summary>
    RecommendationEvaluation Evaluate(
        UsageAverage average,
        UtilisationThresholds thresholds,
        int currentAlertCount,
        DateTime? lastRecommendationTime,
        DateTime now);

    ComputeTypeRecommendation GetComputeTypeRecommendation(string originalType, UtilisationState state);
}
