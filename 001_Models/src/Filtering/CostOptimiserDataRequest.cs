using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// Page of the cost optimiser table. Username is set by the controller from the signed-in
    /// user, and limits the rows to the workspaces that user's role may see.
    /// </summary>
    public class CostOptimiserDataRequest : PaginatedRequest
    {
        public CostOptimiserDataFilterRequest Filter { get; set; }

        public string Username { get; set; }
    }
}
