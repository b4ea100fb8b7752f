/*
 * Filter and paging settings for web log entries: optional date range, user, event type, user and
 * portal ids, and an active flag.
 */
using System;

namespace Models.Filtering
{
    /// <summary>
    /// Filter model for workspaces web log entries.
    /// </summary>
    public class WorkspacesWebLogRequest
    {
        public DateTime? DateFrom { get; set; }

        public DateTime? DateTo { get; set; }

        public string Username { get; set; }

        public string EventType { get; set; }
        
        public int? Page { get; set; }
        /// <summary>
        /// Unlike Page, not nullable; it is zero unless set.
        /// </summary>
        public int PageSize { get; set; }

        public int? UserId { get; set; }

        public int? PortalId { get; set; }

        public bool IsActive {  get; set; }
    }
}
