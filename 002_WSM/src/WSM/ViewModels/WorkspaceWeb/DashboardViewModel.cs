/*
 * Combines the inputs and results of one web dashboard view: filter values for dates, portal,
 * user, username, event type and an active flag, paging settings, three counts that start at 0, a
 * session dictionary keyed by int, and lists of logs, portals, users, URL visit counts and
 * costings.
 */
using System.ComponentModel.DataAnnotations;
using Models;
using Models.Dto;

namespace WSM.ViewModels.WorkspaceWeb
{
    public class DashboardViewModel
    {
        public Dictionary<int,int> Sessions { get; set; }
        public int? Page { get; set; } 
        public int PageSize { get; set; }
        /// <summary>
        /// The nullable filters, along with Username and MetricImage, start as null, which means no
        /// value was given.
        /// </summary>
        public DateTime? DateFrom { get; set; } = null;
        public DateTime? DateTo { get; set; } = null;
        public int? PortalId {  get; set; } = null;
        public int? UserId {  get; set; } = null;
        public bool IsActive { get; set; } = false;
        public string Username { get; set; } = null;
        public string? EventType { get; set; } = null;
        public int PortalCount { get; set; } = 0;
        public int UserCount { get; set; } = 0;
        public int ActiveSessionCount { get; set; } = 0;
        public List<WorkspacesWebLog> Logs { get; set; }
        public List<WorkspacesWebPortal> Portals { get; set; }
        public List<WorkspacesWebUser> Users { get; set; }
        public List<UrlVisitCount> URLVisisted  { get; set; }
        public string? MetricImage { get; set; } = null;
        public List<WorkspacesWebCosting> WorkspacesWebCostings { get; set; }
    }
}
