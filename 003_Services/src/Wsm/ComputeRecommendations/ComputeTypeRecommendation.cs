/*
 * Holds a recommendation's target type, message and manual-approval flag.
 */
namespace Wsm.ComputeRecommendations;

public sealed record ComputeTypeRecommendation(
    string TargetType,
    string Message,
    bool ManualApprovalRequired);
