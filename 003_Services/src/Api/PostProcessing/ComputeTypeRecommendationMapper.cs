using Wsm.ComputeRecommendations;

namespace Services.Api.PostProcessing
{
    /// <summary>
    /// The compute type to suggest for a WorkSpace whose usage has stayed Hot (one size up) or
    /// Cold (one size down). General-purpose types follow the ladder VALUE, STANDARD, PERFORMANCE,
    /// POWER, POWERPRO, GENERALPURPOSE_4XLARGE, GENERALPURPOSE_8XLARGE. Graphics types and names
    /// not on the ladder are never changed automatically: they keep their type and need manual
    /// approval. Moving onto a GENERALPURPOSE size also needs manual approval.
    /// </summary>
    public static class ComputeTypeRecommendationMapper
    {
        private static readonly string[] Ladder =
        {
            "VALUE",
            "STANDARD",
            "PERFORMANCE",
            "POWER",
            "POWERPRO",
            "GENERALPURPOSE_4XLARGE",
            "GENERALPURPOSE_8XLARGE"
        };

        /// <summary>The first ladder step whose change is left to an administrator.</summary>
        private const int FirstManualStep = 5;

        /// <summary>
        /// originalType is matched in any case, with "." read as "_" (GENERALPURPOSE.4XLARGE).
        /// Normal usage, the top of the ladder when Hot and the bottom when Cold keep the type.
        /// </summary>
        public static ComputeTypeRecommendation Get(string originalType, UtilisationState state)
        {
            var current = (originalType ?? string.Empty).Trim().ToUpperInvariant().Replace('.', '_');
            var index = Array.IndexOf(Ladder, current);

            if (state == UtilisationState.Normal)
            {
                return new ComputeTypeRecommendation(originalType, $"Usage is normal; {originalType} stays as it is.", false);
            }

            var pressure = state == UtilisationState.Hot ? "high" : "low";

            if (index < 0)
            {
                return new ComputeTypeRecommendation(originalType,
                    $"Usage is {pressure} on {originalType}; this compute type is not changed automatically, review it manually.",
                    true);
            }

            var target = state == UtilisationState.Hot ? index + 1 : index - 1;
            if (target < 0 || target >= Ladder.Length)
            {
                var edge = state == UtilisationState.Hot ? "largest" : "smallest";
                return new ComputeTypeRecommendation(originalType,
                    $"Usage is {pressure} but {originalType} is already the {edge} compute type.",
                    false);
            }

            var targetType = Ladder[target];
            var direction = state == UtilisationState.Hot ? "Upgrade" : "Downgrade";
            return new ComputeTypeRecommendation(targetType,
                $"{direction} from {current} to {targetType}: usage has stayed {pressure}.",
                Math.Max(index, target) >= FirstManualStep);
        }
    }
}
