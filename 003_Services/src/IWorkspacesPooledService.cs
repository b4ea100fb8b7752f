using Models;
using Models.Dto;
using Models.Filtering;

namespace Services;

/// <summary>
/// Provides methods for managing and retrieving information about WorkSpaces pools, pool sessions, and related
/// history data for AWS WorkSpaces environments.
/// </summary>
/// <remarks>The IWorkspacesPooledService interface defines asynchronous operations for administrators and services
/// to monitor, analyze, and manage WorkSpaces pool usage, session metrics, and historical records. It includes methods
/// for querying pool details, session peaks, user activity, historical trends, process analysis, and alert handling.
/// Implementations are expected to use AWS APIs and manage data according to AWS WorkSpaces best practices. All methods
/// are designed for use in asynchronous workflows and are suitable for administrative dashboards, reporting, and
/// automation scenarios.</remarks>

public interface IWorkspacesPooledService
{
    Task AddPoolSessions(List<WorkspacePoolSessionInfo> sessions);

    Task CreatePeakSessionCount(string pool, int days);

    Task<Models.Pagination.WsmPaginatedResponse<WorkspacePoolLogDto>> GetFilteredOrderedWorkspacePoolLogList(WorkSpacesPoolLogRequest request);

    Task<List<WorkSpacePoolHistory>> GetHourBlockPoolHistory(DateTime block, int poolId);

    /// <summary>
    /// date is nullable, so callers may pass null.
    /// </summary>
    Task<List<Stat>> GetInstanceStats(string instanceId, string userId, DateTime? date);

    /// <summary>
    /// Takes the pool id before year and month.
    /// </summary>
    Task<List<WorkSpacePoolHistory>> GetLatestMonthPoolHistory(int id, int year, int month);

    Task<List<WorkSpacePoolHistory>> GetLatestPoolHistory(int count);

    /// <summary>
    /// Same int pool key as the entity overload, but adding year and month returns a DTO for that
    /// month.
    /// </summary>
    Task<WorkspacePoolDto> GetPool(int poolId, int year, int month);

    /// <summary>
    /// Takes the string pool id. The int overloads take the numeric key. Returns null when nothing
    /// matches.
    /// </summary>
    Task<WorkSpacePool?> GetPool(string poolId);

    /// <summary>
    /// Returns null when no pool has this key.
    /// </summary>
    Task<WorkSpacePool?> GetPool(int poolId);

    Task<List<WorkSpacePoolHistory>> GetPoolHistory(int poolId, DateTime periodStart, DateTime periodEnd);

    Task<WorkspacesPoolsOverview> GetPools(int year, int month);

    Task<List<WorkspacePoolSessionDto>> GetPoolSessions(string id, string account, string region);

    /// <summary>
    /// Takes year and month before the pool id, the reverse of GetLatestMonthPoolHistory. All three
    /// are ints, so a swapped call still compiles.
    /// </summary>
    Task<List<WorkSpacePoolUserSessionUsuage>> GetPoolSessionUsage(int year, int month, int poolId);

    Task<List<WorkSpacePoolUserSessionUsuage>> GetDetailedPoolUsageAsync(int poolId, int year, int month);

    Task<List<Models.SessionPrediction.SessionCount>> GetPredictedSessionCounts(string poolId, int numberOfDays);

    Task<List<WorkspacePoolSessionPeak>> GetPreviousSessionCounts(string poolId, int numberOfDays);

    Task<List<Stat>> GetProcessHistory(string instanceId, string userId, string processName, DateTime from);

    /// <summary>
    /// Gets X latest session logs by our POOL alias
    /// </summary>
    /// <param name="count"></param>
    /// <returns></returns>
    Task<List<WorkspacePoolSessionInfo>> GetSessionLogs(int count);

    Task<List<WorkspacePoolSessionPeak>> GetSessionPeaks(string poolId, int days);

    Task<int> GetUniquePoolSessionCount(DateTime date);

    Task<WorkspacesPoolUser?> GetUser(int id);

    Task<List<WorkspacesPoolUser>> GetUsers();

    Task<List<WorkspacePoolLogDto>> GetWorkspacePoolLogsForExport(WorkSpacesPoolLogRequest request);

    Task<WorkSpacePoolsAlertContainer> GetWorkSpacePoolsAlerts();

    Task<List<WorkSpaceProcess>> GetWorkspaceProcessForDate(string instanceId, string userId, DateTime date);

    Task UpdatePoolSessionData();

    /// <summary>
    /// Returns the stored user. Callers should use it rather than the request object.
    /// </summary>
    Task<WorkspacesPoolUser> UpdateUser(WorkspacesPoolUser request);
}
