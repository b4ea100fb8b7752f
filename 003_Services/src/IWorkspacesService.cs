/*
 * Declares the workspace service contract: portal tags, paged and exported workspace lists,
 * lookups by id, computer name, username, email or login, performance and disk alerts, process
 * history, client and bundle overviews, and scheduling of rebuilds and starts. A few lookups are
 * synchronous with nullable results, while most members are asynchronous. Two reads return a tuple
 * holding a continuation token and a HasMore flag for token-based paging.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using System.Threading;
using Models.Workspace;
using Models.WorkspaceAdvisor;
using Tag = Amazon.WorkSpaces.Model.Tag;
using Models;

namespace Services;

public interface IWorkspacesService
{
    Task CreateRebootRequestAudit(RebootRequestAudit request);
    
    Task<PortalTag> CreateTag(PortalTag tag);

    Task DeleteTag(int workspaceId, string keyName);

    Task<List<BundleImage>> GetBundleImageData(string account, string region, string directoryId, string bundleId);

    Task<List<ComputerObject>> GetComputeObjectsWithNoWorkspace(bool ping);

    /// <summary>
    /// Takes a request object and an optional cancellation token and returns one page in a
    /// WsmPaginatedResponse; GetWorkspacesForExport takes the same request type but returns a plain
    /// list.
    /// </summary>
    Task<WsmPaginatedResponse<WorkspaceItem>>
        GetFilteredOrderedWorkspaceList(WorkspaceDataRequest request, CancellationToken cancellationToken = default);

    Task<List<DirectoryWorkspace>> GetOrphanedWorkspaces(string username);

    Task<List<WorkspacePerformance>> GetOverprovisioned();

    Task<List<Stat>> GetProcessHistory(string computerName, string processName, DateTime date);

    Task<List<DirectoryWorkspace>> GetRunningHours(string username);

    Task<PortalTag> GetTag(int id);

    /// <summary>
    /// Identifies a tag by workspace id plus key name, the same pair DeleteTag takes, rather than
    /// by the tag's own integer id.
    /// </summary>
    Task<PortalTag> GetTag(int workspaceId, string keyName);

    /// <summary>
    /// Unlike most members, this one takes the WorkSpaces client from the caller and returns the
    /// raw DescribeTags response instead of a portal model.
    /// </summary>
    Task<DescribeTagsResponse> GetTags(string WorkSpaceId, IAmazonWorkSpaces client);

    Task<List<WorkspacePerformance>> GetUnderprovisioned();

    /// <summary>
    /// The lookups by integer id, computer name and WorkSpaces id all have nullable returns, so
    /// callers must check for null.
    /// </summary>
    DirectoryWorkspace? GetWorkspace(int id);

    Task<DirectoryWorkspace?> GetWorkspace(string computerName);
    
    Task<List<WorkspaceActivity>> GetWorkspaceActivity(string computerName, DateTime fromDate);

    Task<string> GetWorkSpaceBillingEfficiency(string workSpaceId);

    DirectoryWorkspace? GetWorkspaceByWorkSpId(string id);

    /// <summary>
    /// Narrows the same WorkSpaces id lookup by also matching a username.
    /// </summary>
    DirectoryWorkspace? GetWorkspaceByWorkSpIdAndUsername(string id, string username);

    Task<string> GetWorkSpacePerformanceEfficiency(string workSpaceId);

    Task<List<WorkSpaceHighProcess>> GetWorkSpaceCpuProcesses(string computerName, int processes);
    
    Task<List<WorkspaceProvisionLog>> GetWorkspaceProvisionLogs(DateTime request);

    Task<List<WorkspaceProvisionLog>> GetWorkspaceHistory(string workspaceId);

    List<DirectoryWorkspace> GetWorkspacesByIdentityName(string identityName, string email);

    List<DirectoryWorkspace> GetWorkspacesByUsername(string username);

    /// <summary>
    /// Synchronous count, unlike most members here.
    /// </summary>
    int GetWorkSpacesCount();

    Task<List<WorkspaceItem>> GetWorkspacesForExport(WorkspaceDataRequest request);

    Task<List<WorkspaceLowDiskVolume>> GetWorkspacesLowDiskVolume(int threshold);

    Task<List<DirectoryWorkspace>> GetWorkspaceWithAlerts(int upperThreshold, int lowerThreshold);

    Task<List<WorkspaceWithTags>> GetWorkspaceWithTags();

    Task PopulateLocationData();

    /// <summary>
    /// The rebuild time is an optional nullable TimeSpan, and a flag can override the workspaces'
    /// no-rebuild setting for the given bundle.
    /// </summary>
    Task ScheduleRebuilds(bool overrideNoRebuild, string bundleId, TimeSpan? customRebuildTime, string username);

    Task ScheduleStart(bool startAll, string bundleName, DateTime startDate);

    Task<List<string>> TagNames();

    Task<List<UnusedWorkspace>> UnusedWorkspaces(int days, string username);

    Task<DirectoryWorkspace> UpdateWorkspace(DirectoryWorkspace workspace);

    Task<List<Stat>> WorkspaceStats(string id, int threshold);
    
    Task<List<WorkSpaceHighProcess>> GetWorkSpaceMemProcesses(string computerName, int processes);
    
    Task<List<WorkSpaceProcess>> GetWorkspaceProcessForDate(string computerName, DateTime date);

    /// <summary>
    /// Returns a named tuple holding the page of workspaces, a nullable NextToken and a HasMore
    /// flag; NextToken has the same type as the nextToken argument, so a caller can pass it back to
    /// get the following page.
    /// </summary>
    Task<(List<WorkspaceDetails> Workspaces, string? NextToken, bool HasMore)> GetWorkspaces(int limit, string? nextToken);

    Task<List<DirectoryWorkspace>> GetWorkspacesByEmail(string email);

    Task<List<DirectoryWorkspace>> GetWorkspacesByLogin(string loginName);

    Task<List<BundleOverviewDto>> GetBundleOverviewData();

    Task<List<DirectoryWorkspace>> GetAdDisabledWorkspaces(string username);

    Task<List<WorkspaceClientVersionSummaryDto>> GetClientOverviewData();

    Task<List<WorkspaceClientDetailRow>> GetClientOverviewDetails(string accountId, string clientProduct, string platform, string clientVersion);

    Task<RegionDistanceResult?> GeDistanceToRegion(string loginIpAddress);
    
    /// <summary>
    /// Has the same tuple shape and token paging as GetWorkspaces, but covers only workspaces on
    /// litigation hold.
    /// </summary>
    Task<(List<WorkspaceDetails> Workspaces, string? NextToken, bool HasMore)> GetWorkspacesOnLitigationHold(int limit, string? nextToken);

    Task<List<WorkspaceNoEmail>> GetWorkspacesNoEmail();

    Task<List<WorkspaceClientDetailRow>> GetClientOverviewDetailsForAll();

    Task ResetAlertCountChangeType(string id);
    
    /// <summary>
    /// spikeWindows is a nullable read-only list, so callers may pass null; the evidence comes back
    /// as a read-only list.
    /// </summary>
    Task<IReadOnlyList<ProcessEvidenceSummary>> GetProcessEvidenceAsync(string instanceId, IReadOnlyList<MetricSpikeWindow>? spikeWindows, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Takes a UTC window from startUtc to endUtc and a CPU threshold in percent, and returns the
    /// contributors as a read-only list.
    /// </summary>
    Task<IReadOnlyList<AdvisorContributor>> GetCpuContributorsAsync(string computerName, DateTime startUtc, DateTime endUtc, double cpuThresholdPercent, CancellationToken cancellationToken = default);
}
