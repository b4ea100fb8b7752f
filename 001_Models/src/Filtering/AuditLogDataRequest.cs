using Models.Pagination;

namespace Models.Filtering
{
    /// <summary>
    /// Page of the audit or error log. The services read Filter without a null check, so it must
    /// be sent.
    /// </summary>
    public class AuditLogDataRequest : PaginatedRequest
    {
        public AuditLogDataFilterRequest Filter { get; set; }
    }
}
