/*
 * Outcome of resolving a bundle type to a hardware family code, keeping the input, its normalized
 * form and notes.
 */
namespace Models.Dto
{

    public class WorkSpaceBundleFamilyResolutionResult
    {
        public bool Success { get; set; }

        public string? InputBundleType { get; set; }
        public string? NormalizedBundleType { get; set; }

        public string? HardwareFamilyCode { get; set; }

        public string? Notes { get; set; }
    }
}
