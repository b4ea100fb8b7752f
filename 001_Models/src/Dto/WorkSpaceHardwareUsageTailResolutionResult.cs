/*
 * Like the usage key result, but it holds only the tail of each of the five usage types. It also
 * keeps the inputs that produced them: bundle type, operating system version, the nullable Byol
 * flag, and root and user volume sizes, along with the resolved codes and notes.
 */
namespace Models.Dto
{

    public class WorkSpaceHardwareUsageTailResolutionResult
    {
        public bool Success { get; set; }

        public string? BundleType { get; set; }
        public string? OperatingSystemVersion { get; set; }
        public bool? Byol { get; set; }
        public int RootVolume { get; set; }
        public int UserVolume { get; set; }

        public string? PricingOsCode { get; set; }
        public string? HardwareFamilyCode { get; set; }
        public string? VariantSuffix { get; set; }

        public string? AlwaysOnMonthlyTail { get; set; }
        public string? AutoStopMonthlyTail { get; set; }
        public string? AutoStopHourlyTail { get; set; }
        public string? StandbyMonthlyTail { get; set; }
        public string? StandbyHourlyTail { get; set; }

        public string? Notes { get; set; }
    }
}
