using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// Page of AppStream sessions. The service reads Filter without a null check, so it must be
    /// sent.
    /// </summary>
    public class SessionsRequest : PaginatedRequest
    {
        public SessionsFilterRequest Filter { get; set; }
    }
}
