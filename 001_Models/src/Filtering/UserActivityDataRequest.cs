using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// Page of user activity. The service reads Filter without a null check, so it must be sent.
    /// </summary>
    public class UserActivityDataRequest : PaginatedRequest
    {
        public UserActivityDataFilterRequest Filter { get; set; }
    }
}
