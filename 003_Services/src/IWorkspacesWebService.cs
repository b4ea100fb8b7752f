/*
 * Declares reads and writes over WorkSpaces Web data. These include portal, user and configuration
 * records, counts, session and log queries filtered by a WorkspacesWebLogRequest, and
 * ConsumeBucketData, which takes no input. FetchWorkspaceWebLogSites is the only synchronous
 * member; every other member returns a Task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services;

public interface IWorkspacesWebService
{
    Task<int> ActiveSessionCount();
    Task<WorkspacesWebConfiguration> AddWorkspacesWebConfiguration(WorkspacesWebConfiguration request);
    Task ConsumeBucketData();
    Task<Dictionary<int, int>> FetchSessionsPerPortal(WorkspacesWebLogRequest request);
    Task<WsmPaginatedResponse<WorkspacesWebLog>> FetchWorkspaceWebLogData(WorkspacesWebLogRequest request);
    Task<List<WorkspacesWebLog>> FetchWorkspaceWebLogs(WorkspacesWebLogRequest request);
    List<UrlVisitCount> FetchWorkspaceWebLogSites(WorkspacesWebLogRequest request);
    /// <summary>
    /// Takes an explicit start date, end date and integer threshold instead of the shared
    /// WorkspacesWebLogRequest.
    /// </summary>
    Task<List<WorkspacesWebCosting>> FetchWorkspaceWebSessionData(DateTime startDate, DateTime endDate, int threshold);
    Task<List<WorkspacesWebConfiguration>> GetConfigurations();
    Task<List<WorkspacesWebLog>> GetLatestLogs();
    Task<List<WorkspacesWebPortal>> GetPortals();
    Task<WorkspacesWebUser> GetUser(int id);
    Task<List<WorkspacesWebUser>> GetUsers();
    Task<int> PortalCount();
    Task<WorkspacesWebUser> UpdateUser(WorkspacesWebUser request);
    Task<int> UserCount();
}
