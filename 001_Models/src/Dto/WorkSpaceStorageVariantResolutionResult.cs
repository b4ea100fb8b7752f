/*
 * Outcome of mapping root and user volume sizes to a variant suffix, with notes.
 */
namespace Models.Dto
{

    public class WorkSpaceStorageVariantResolutionResult
    {
        public bool Success { get; set; }
        public int RootVolume { get; set; }
        public int UserVolume { get; set; }

        public string? VariantSuffix { get; set; }
        public string? Notes { get; set; }
    }
}
