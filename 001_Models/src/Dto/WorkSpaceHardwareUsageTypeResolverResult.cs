/*
 * Full outcome of usage type resolution. It echoes the request inputs, adds the region prefix,
 * hardware family code and variant suffix found along the way, and holds the five complete usage
 * type strings. Success reports the outcome and Notes carries free text.
 */
namespace Models.Dto
{

    public class WorkSpaceHardwareUsageTypeResolverResult
    {
        public bool Success { get; set; }

        public string? Region { get; set; }
        public string? BundleType { get; set; }
        public int RootVolume { get; set; }
        public int UserVolume { get; set; }

        public string? RegionPrefix { get; set; }
        public string? HardwareFamilyCode { get; set; }
        public string? VariantSuffix { get; set; }

        public string? AlwaysOnMonthlyUsageType { get; set; }
        public string? AutoStopMonthlyUsageType { get; set; }
        public string? AutoStopHourlyUsageType { get; set; }
        public string? StandbyMonthlyUsageType { get; set; }
        public string? StandbyHourlyUsageType { get; set; }

        public string? Notes { get; set; }
    }
}
