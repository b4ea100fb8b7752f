using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// Page of the general log. The services read Filter without a null check, so it must be sent.
    /// </summary>
    public class LogDataRequest : PaginatedRequest
    {
        public LogDataFilterRequest Filter { get; set; }
    }
}
