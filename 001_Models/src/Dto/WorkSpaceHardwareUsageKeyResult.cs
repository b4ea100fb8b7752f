/*
 * Outcome of building usage type strings from a pricing OS code, a hardware family code and a
 * variant suffix. It yields one string each for always-on monthly, auto-stop monthly and hourly,
 * and standby monthly and hourly use.
 */
namespace Models.Dto
{

    public class WorkSpaceHardwareUsageKeyResult
    {
        public bool Success { get; set; }

        public string? PricingOsCode { get; set; }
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
