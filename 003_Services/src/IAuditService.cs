/*
 * Serves log data for display. It returns paginated, filtered and ordered lists of general, audit
 * and error logs, the event types and initiating users that match a request, and single logs by
 * id.
 */
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services
{
    public interface IAuditService
    {

        Task<List<string>> GetEventTypes(LogDataRequest request);
        Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedAuditLogList(AuditLogDataRequest request);
        Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedErrorLogList(AuditLogDataRequest request);
        Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedLogList(LogDataRequest request);
        Task<List<string>> GetIniatedByUsers(LogDataRequest request);
        Task<WsmLog> GetLog(int id);
    }
}
