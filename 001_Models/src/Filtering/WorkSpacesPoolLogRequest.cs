using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// Paginated + filtered request for WorkSpacesPoolLog entries.
    /// </summary>
    public class WorkSpacesPoolLogRequest : PaginatedRequest
    {
        /// <summary>
        /// Filter has no default instance and is null unless assigned.
        /// </summary>
        public WorkSpacesPoolLogFilterRequest Filter { get; set; }
    }
}
