/*
 * Extends PaginatedRequest with a filter object and a username.
 */
using Models.Pagination;

namespace Models.Filtering
{
    public class WorkspaceDataRequest : PaginatedRequest
    {
        public WorkspaceDataFilterRequest Filter { get; set; }

        public string Username { get; set; }
    }
}
