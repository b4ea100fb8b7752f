/*
 * Outcome of mapping an operating system version to a normalized name and pricing code, with a
 * nullable Byol flag.
 */
namespace Models.Dto
{

    public class WorkSpaceOperatingSystemResolutionResult
    {
        public bool Success { get; set; }

        public string? InputOsVersion { get; set; }
        public string? NormalizedOsName { get; set; }
        public string? PricingOsCode { get; set; }

        public string? Notes { get; set; }
        public bool? Byol { get; set; }
    }
}
