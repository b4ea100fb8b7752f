using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Dto;
using Models.Context;
using Models.Filtering;
using Models.Pagination;

namespace Services
{

    public interface ILoggingService
    {
        /// <summary>
        /// Both log writers are synchronous. Log source defaults to BACKGROUNDPROCESS, and file and
        /// function are optional. CreateLog's severity defaults to Info, the severity the audit list shows.
        /// </summary>
        void CreateErrorLog(string message, string file, string function, LoggingSeverity severity, Exception exception = null, LogSource logSource = LogSource.BACKGROUNDPROCESS);
        void CreateLog(string eventName, string message, string affectedWorkSpace, string affectedUser, string initiatedBy, LoggingSeverity severity = LoggingSeverity.Info, string file = null, string function = null, LogSource logSource = LogSource.BACKGROUNDPROCESS);
        List<WsmLog> FetchLogsForRange(LogDataRequest request);
        WsmPaginatedResponse<AuditLogDto> GetFilteredOrderedAuditList(WorkspaceDataRequest request);
        /// <summary>
        /// Cleanup can be cancelled through the token.
        /// </summary>
        Task LogCleanup(CancellationToken cancellationToken = default);
    }
}
