using Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services;

/// <summary>
/// Defines methods for managing users, workspace activities, and related configuration within a tenant environment.
/// </summary>
/// <remarks>The IUserService interface serves as the central abstraction for user operations, including retrieving
/// users, tracking activity, managing user tile configurations, and handling workspace-related actions. It is designed
/// to be implemented by services that coordinate access to user data, logging, and administrative actions across a
/// multi-tenant application. All methods are intended to be used in asynchronous contexts where applicable, and
/// implementations should ensure thread safety and proper error handling when interacting with underlying data
/// stores.</remarks>
public interface IUserService
{
    /// <summary>
    /// Takes the user id as a string, while GetRoles and GetUser take a Guid.
    /// </summary>
    UserTileConfiguration CreateDefaultTileConfiguration(string userId);
    
    Task<List<UserInfo24Dto>> Get24HourActivity();



    Task<List<ActivityDto>> GetActivityForExport(string username);

    /// <summary>
    /// Passing a DateTime selects this overload. A string selects the per-user export above.
    /// </summary>
    Task<List<ActivityDto>> GetActivityForExport(DateTime fromDate);

    Task<List<string>> GetActivityUsers();

    /// <summary>
    /// numberOfActivities caps how many entries are returned.
    /// </summary>
    Task<List<WsmLogDto>> GetAdminActivity(int numberOfActivities);

    Task<string?> GetApiKey();

    Task<List<LocationRegionTotal>> GetCountrySummaryCount(string countryCode);

    Task<WsmPaginatedResponse<ActivityDto>> GetFilteredOrderedUserActivityList(UserActivityDataRequest request);

    Task<List<IpLocationCacheDto>> GetCountryCacheData(string countryCode);
    
    Task<List<IpLocationCacheDto>> GetLocationCacheData();

    Task<List<LocationRegionTotal>> GetLocationSummaryCount();

    /// <summary>
    /// Synchronous. Callers block on the lookup.
    /// </summary>
    List<string> GetRoles(Guid userId);

    /// <summary>
    /// Returns null when no user has this id.
    /// </summary>
    WsmUser? GetUser(Guid userId);

    Task<List<WorkspaceActivity>> GetUserActivityData(string username, DateTime date);

    /// <summary>
    /// Takes the user id as a string, while GetRoles and GetUser take a Guid. The result is null
    /// when no configuration is stored.
    /// </summary>
    UserTileConfiguration? GetUserTileConfiguration(string userId);

    Task<List<UserInfoDto>> GetWorkspaceInformation(string username);

    Task<string> RemoveWorkSpaceDbEntry(string workSpaceId);

    void UpdateUserTileConfiguration(UserTileConfiguration request);
    
    Task<List<WorkspaceStartupMetric>> GetUserStartupData(string username, DateTime date);
    
    Task<List<Stat>> GetStatData(string username, DateTime date);
    
    
    /// <summary>
    /// Keyed by Guid, unlike the tile configuration. The result is null when the user has none
    /// saved.
    /// </summary>
    Task<UserWorkspaceColumnConfiguration?> GetUserWorkspaceColumnConfiguration(Guid userId);
    
    void UpdateUserWorkspaceColumnConfiguration(UserWorkspaceColumnConfiguration request);

    Task ResetWorkspaceColumnConfiguration(Guid userId);

    Task SelectAllUserWorkspaceColumnConfiguration(Guid userId);
}
