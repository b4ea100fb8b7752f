/*
 * Reads stored log rows and turns them into paged lists and lookup values for log-viewing screens.
 * Each public method opens its own short-lived database context from the injected factory and
 * disposes it before returning, so the only state the methods share is the factory. The three list
 * methods follow the same path: filter by an inclusive calendar-day range and a severity set,
 * narrow by optional search, user and event filters, apply the optional sort, count the matches,
 * then page and project the rows into DTOs. The remaining methods return distinct user and event
 * names for a date range, or one raw log row by id.
 */
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using Models;

namespace Services
{
    public class AuditService : IAuditService
    {
        /// <summary>
        /// Only the factory is kept, not a context, so separate calls never share change tracking
        /// or a connection.
        /// </summary>
        private IDbContextFactory<WsmContext> _contextFactory { get; set; }
        public AuditService(IDbContextFactory<WsmContext> dbContextFactory)
        {
            _contextFactory = dbContextFactory;
        }

        public async Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedAuditLogList(AuditLogDataRequest request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var result = new WsmPaginatedResponse<WsmLogDto>();
                // Only Information rows are included. Comparing the `.Date` parts makes both ends
                // whole days, so a range of 5th to 5th returns every entry logged on the 5th.
                var logs = db.WsmLogs.Where(x => x.Severity == LoggingSeverity.Information && x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date);
                // Matches a row when the search text occurs as a substring in any of User,
                // EventBy, EventName or Message.
                if (!string.IsNullOrEmpty(request?.Filter?.Search))
                {
                    logs = logs.Where(x => x.User.Contains(request.Filter.Search) || x.EventBy.Contains(request.Filter.Search) || x.EventName.Contains(request.Filter.Search) || x.Message.Contains(request.Filter.Search));
                }

                // In the audit list, the username filter is an exact match on User.
                if (!string.IsNullOrEmpty(request.Filter.Username))
                {
                    logs = logs.Where(x => x.User == request.Filter.Username);
                }
                // "Username" with SortDir "asc" sorts ascending by User, and any other SortDir
                // sorts descending. Any other non-empty Sort value puts the newest entries first.
                // An empty Sort applies no ordering at all.
                if (!string.IsNullOrEmpty(request.Filter.Sort))
                {
                    if (request.Filter.Sort == "Username")
                        logs = request.Filter.SortDir == "asc" ? logs.OrderBy(x => x.User) : logs.OrderByDescending(x => x.User);
                    else
                        logs = logs.OrderByDescending(x => x.LogDateTime);
                }
                // The total is counted after every filter but before paging, so it reflects all
                // matching rows and not just the current page.
                result.TotalRecords = logs.Count();
                result.RecordsDisplayed = request.RecordsDisplayed;
                result.PageNumber = request.PageNumber;
                // Paging is 1-based: PageNumber 3 with RecordsDisplayed 10 skips 20 rows and takes
                // rows 21 to 30. Here the timestamp is formatted with a fixed day/month/year
                // 24-hour pattern.
                result.Result = await logs.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed).Select(x => new WsmLogDto
                {
                    EventBy = x.EventBy,
                    EventName = x.EventName,
                    WorkSpace = x.WorkSpace,
                    User = x.User,
                    Severity = x.Severity.ToString(),
                    Method = x.Method,
                    Id = x.Id,
                    Location = x.Location,
                    LogSource= x.LogSource,
                    LogDateTime = x.LogDateTime.ToString("dd/MM/yyyy HH:mm:ss"),
                    Message = x.Message
                }).ToListAsync();
                return result;
            }
        }

        /// <summary>
        /// Returns each distinct non-empty EventBy value logged in the date range, across every
        /// severity, with no ordering applied.
        /// </summary>
        public async Task<List<string>> GetIniatedByUsers(LogDataRequest request)
        {
            using(var db = _contextFactory.CreateDbContext())
            {
                return await db.WsmLogs.Where(x => x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date && !string.IsNullOrEmpty(x.EventBy)).Select(x => x.EventBy).Distinct().ToListAsync();
            }
        }

        public async Task<List<string>> GetEventTypes(LogDataRequest request)
        {
            using(var db = _contextFactory.CreateDbContext())
            {
                // Same date-range and non-empty filtering as the user list, but for EventName,
                // with the distinct names sorted alphabetically.
                return await db.WsmLogs.Where(x => x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date && !string.IsNullOrEmpty(x.EventName)).Select(x => x.EventName).Distinct().OrderBy(x => x).ToListAsync();
            }
        }

        /// <summary>
        /// Builds the general log list. Unlike the audit list, the username filter checks EventBy,
        /// and this list also filters by event type and severity.
        /// </summary>
        public async Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedLogList(LogDataRequest request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var result = new WsmPaginatedResponse<WsmLogDto>();
                var logs = db.WsmLogs.Where(x => x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date);
                if (!string.IsNullOrEmpty(request?.Filter?.Search))
                {
                    logs = logs.Where(x => x.User.Contains(request.Filter.Search) || x.EventBy.Contains(request.Filter.Search) || x.EventName.Contains(request.Filter.Search) || x.Message.Contains(request.Filter.Search));
                }

                // In this list, the username filter matches on EventBy, the same field that
                // GetIniatedByUsers offers as choices.
                if (!string.IsNullOrEmpty(request.Filter.Username))
                {
                    logs = logs.Where(x => x.EventBy == request.Filter.Username);
                }

                if (!string.IsNullOrEmpty(request.Filter.EventType))
                {
                    logs = logs.Where(x => x.EventName == request.Filter.EventType);
                }

                // When a log type is given, only rows with exactly that severity are kept.
                // Otherwise the list falls back to Debug, Trace and Information, which leaves out
                // Warning and Error rows.
                if (request.Filter.LogType != null)
                {
                    logs = logs.Where(x => x.Severity == request.Filter.LogType);
                }
                else
                {
                    logs = logs.Where(x => x.Severity == LoggingSeverity.Debug || x.Severity == LoggingSeverity.Trace || x.Severity == LoggingSeverity.Information);
                }
                if (!string.IsNullOrEmpty(request.Filter.Sort))
                {
                    if (request.Filter.Sort == "Username")
                        logs = request.Filter.SortDir=="asc"? logs.OrderBy(x => x.User) : logs.OrderByDescending(x => x.User);
                    else
                        logs = logs.OrderByDescending(x => x.LogDateTime);
                }
                result.TotalRecords = logs.Count();
                result.RecordsDisplayed = request.RecordsDisplayed;
                result.PageNumber = request.PageNumber;
                // The timestamp is formatted in the current culture. Exception holds an HTML link
                // that passes the row id to the page's ExceptionViewer function, which can then
                // fetch the full entry through GetLog.
                result.Result = await logs.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed).Select(x => new WsmLogDto
                {
                    EventBy = x.EventBy,
                    EventName = x.EventName,
                    WorkSpace = x.WorkSpace,
                    User = x.User,
                    Severity = x.Severity.ToString(),
                    Method = x.Method,
                    Id = x.Id,
                    Location=x.Location,
                    LogSource = x.LogSource,
                    LogDateTime=x.LogDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    Message = x.Message,
                    Exception=string.Format("<a href=\"#\" class=\"exception-viewer\" onclick=\"ExceptionViewer({0})\">Exception</a>",x.Id)
                }).ToListAsync();
                return result;
            }
        }

        /// <summary>
        /// Returns the full entity with the given id, or null when no row matches.
        /// </summary>
        public async Task<WsmLog> GetLog(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.WsmLogs.FirstOrDefaultAsync(x => x.Id == id);
            }
        }

        public async Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedErrorLogList(AuditLogDataRequest request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var result = new WsmPaginatedResponse<WsmLogDto>();
                // Only Warning and Error rows inside the inclusive day range are included. The
                // remaining filters and sorting match the audit list, including the exact User
                // match for the username.
                var logs = db.WsmLogs.Where(x => (x.Severity == LoggingSeverity.Warning || x.Severity==LoggingSeverity.Error) && x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date);
                if (!string.IsNullOrEmpty(request?.Filter?.Search))
                {
                    logs = logs.Where(x => x.User.Contains(request.Filter.Search) || x.EventBy.Contains(request.Filter.Search) || x.EventName.Contains(request.Filter.Search) || x.Message.Contains(request.Filter.Search));
                }

                if (!string.IsNullOrEmpty(request.Filter.Username))
                {
                    logs = logs.Where(x => x.User == request.Filter.Username);
                }
                if (!string.IsNullOrEmpty(request.Filter.Sort))
                {
                    if (request.Filter.Sort == "Username")
                        logs = request.Filter.SortDir == "asc" ? logs.OrderBy(x => x.User) : logs.OrderByDescending(x => x.User);
                    else
                        logs = logs.OrderByDescending(x => x.LogDateTime);
                }
                result.TotalRecords = logs.Count();
                result.RecordsDisplayed = request.RecordsDisplayed;
                result.PageNumber = request.PageNumber;
                // Besides the general list's columns, each row carries its repeat and
                // first/last-seen data. A missing RepeatCount becomes 0 and a missing FirstSeenUtc
                // or LastSeenUtc becomes an empty string, so the DTO fields always hold a value.
                result.Result = await logs.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed).Select(x => new WsmLogDto
                {
                    EventBy = x.EventBy,
                    EventName = x.EventName,
                    WorkSpace = x.WorkSpace,
                    User = x.User,
                    Severity = x.Severity.ToString(),
                    Method = x.Method,
                    Id = x.Id,
                    Location=x.Location,
                    LogSource = x.LogSource,
                    LogDateTime = x.LogDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    Message = x.Message,
                    RepeatCount = x.RepeatCount.HasValue ? x.RepeatCount.Value:0,
                    FirstSeenUtc = x.FirstSeenUtc.HasValue ? x.FirstSeenUtc.Value.ToString(System.Globalization.CultureInfo.CurrentCulture):"",
                    LastSeenUtc = x.LastSeenUtc.HasValue ? x.LastSeenUtc.Value.ToString(System.Globalization.CultureInfo.CurrentCulture):"",
                    Exception = string.Format("<a href=\"#\" class=\"exception-viewer\" onclick=\"ExceptionViewer({0})\">Exception</a>", x.Id)
                }).ToListAsync();
                return result;
            }
        }
    }
}
