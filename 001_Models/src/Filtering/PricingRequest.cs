using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// AppStream cost grouped by PricingFilterRequest.GroupBy. Filter may be null: one caller
    /// checks for that and another does not.
    /// </summary>
    public class PricingRequest : PaginatedRequest
    {
        public PricingFilterRequest Filter { get; set; }
    }
}
