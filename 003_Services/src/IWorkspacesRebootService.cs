using Amazon.WorkSpaces.Model;
using Models;
using Models.Dto;

namespace Services;

/// <summary>
/// Defines a set of asynchronous operations for managing WorkSpaces reboot schedules, synchronizing WorkSpaces
/// information, and coordinating reboot operations within a specified directory and account.
/// </summary>
/// <remarks>The IWorkspacesRebootService interface provides methods to configure and maintain reboot schedules for
/// Amazon WorkSpaces, synchronize WorkSpace identities, enqueue and process reboot requests, and manage scheduling
/// policies at both the workspace and directory level. It supports operations such as batch rebooting, schedule
/// management, and synchronization with AWS API resources. All methods are non-blocking and return Task objects, making
/// them suitable for use in asynchronous applications.</remarks>
public interface IWorkspacesRebootService
{

    /// <summary>
    /// The token defaults, so callers may omit it.
    /// </summary>
    Task DeleteDirectoryScheduleAsync(string accountId, string directoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike most members here, the token has no default, so every caller must pass one.
    /// </summary>
    Task<List<WorkspaceIdentityDto>> 
        GetWorkspaceIdentitiesAsync(string accountId, string directoryId, string region, CancellationToken cancellationToken);



    /// <summary>
    /// Recomputes the next run times for all workspaces in a directory.
    /// </summary>
    /// <param name="accountId"></param>
    /// <param name="directoryId"></param>
    /// <param name="onlyNonOverrides"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task RecomputeNextRunsForDirectoryAsync(string accountId, string directoryId, bool onlyNonOverrides = true, CancellationToken cancellationToken = default, bool keepRunsAhead = false);

    /// <summary>
    /// ianaTz takes an IANA time zone name, for example "America/New_York".
    /// </summary>
    Task RegisterOrUpdateDirectoryScannerAsync(string accountId, string directoryId, string region, string ianaTz);

    Task ScanAndEnqueueDirectoryAsync(string accountId, string directoryId);

    /// <summary>
    /// Needs the region as well as account and directory to reach the right endpoint.
    /// </summary>
    Task SyncDirectoryWorkspacesAsync(string accountId, string directoryId, string region,CancellationToken cancellationToken = default);

    Task UpdateWorkspaceScheduleAsync(WorkspaceScheduleDto vm, CancellationToken ct = default);

    Task UpdateDirectoryScheduleAsync(DirectoryScheduleDto vm, CancellationToken cancellationToken = default);

    Task<DirectorySchedule?> GetDirectorySchedule(string accountId, string directoryId);

    Task<List<WorkspaceSchedule>> GetWorkspaceSchedules(string accountId, string directoryId);

    /// <summary>
    /// Perform the actual reboot of all inclusive workspaces.
    /// </summary>
    /// <param name="workspaceIds"></param>
    Task RebootBatchAsync(string accountId, string region, List<string> workspaceIds);

    /// <summary>
    /// Returns a set, so each entry appears once and membership checks are cheap.
    /// </summary>
    Task<HashSet<string>> GetExistingDirectorySchedules();

    /// <summary>
    /// The workspace list comes before account and directory, unlike the other members that lead
    /// with the account id.
    /// </summary>
    Task AdvanceNextRunForManyAsync(List<string> workspaceIds, string accountId, string directoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Values are UTC times, as the name states. Compare them only with UTC clocks.
    /// </summary>
    Task<Dictionary<string, DateTime>> GetDirectoryNextRunsUtcAsync(CancellationToken ct = default);
}
