/*
 * Outcome of looking up a price line by region, usage type code and optional effective date.
 */
namespace Models.Dto
{

    public class WorkSpacePricingLineResolutionResult
    {
        public bool Success { get; set; }

        public string? Region { get; set; }
        public string? UsageTypeCode { get; set; }
        public DateTime? EffectiveDate { get; set; }

        public WorkSpacePrice? PricingLine { get; set; }

        public string? Notes { get; set; }
    }
}
