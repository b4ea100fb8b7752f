/*
 * Outcome of mapping an input region to its prefix, with notes.
 */
namespace Models.Dto
{

    public class WorkSpaceRegionResolutionResult
    {
        public bool Success { get; set; }

        public string? InputRegion { get; set; }
        public string? RegionPrefix { get; set; }

        public string? Notes { get; set; }
    }
}
