/*
 * Bundles a utilisation state, an alert count and the threshold, cooldown and recommend flags.
 */
namespace Wsm.ComputeRecommendations;

public sealed record RecommendationEvaluation(
    UtilisationState State,
    int UpdatedAlertCount,
    bool ThresholdReached,
    bool CooldownHasElapsed,
    bool ShouldRecommend);
