using System.DirectoryServices.AccountManagement;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using Models.Workspace;
using Services.AmazonWsm;
using Services.Facades;
using WSM.Helpers;

namespace Services;

/// <summary>
/// The portal's workspace queries and changes over the DirectoryWorkspaces table and its
/// neighbours; its members stand in this file and in WorkspacesService.ExportReportsAndSchedules.cs.
/// </summary>
public partial class WorkspacesService : IWorkspacesService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly ILoggingService _loggingService;
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ReportService _reportService;
    private readonly IAmazonCloudWatchService _amazonCloudWatchService;

    public WorkspacesService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService,
        IAmazonCoreService amazonCoreService, IBackgroundJobClient backgroundJobClient,
        ReportService reportService, IAmazonCloudWatchService amazonCloudWatchService)
    {
        _contextFactory = contextFactory;
        _loggingService = loggingService;
        _amazonCoreService = amazonCoreService;
        _backgroundJobClient = backgroundJobClient;
        _reportService = reportService;
        _amazonCloudWatchService = amazonCloudWatchService;
    }

    /// <summary>
    /// A streak of this many hot (positive) or cold (negative) evaluations in AlertCount is what the
    /// monitoring counts and the recommendations report list as an alert, so the details page asks
    /// for a review from the same point.
    /// </summary>
    private const int PerformanceReviewAlertCount = 10;

    /// <summary>
    /// How far back the per-WorkSpace top-process lists read WorkspaceProcesses.
    /// </summary>
    private static readonly TimeSpan HighProcessWindow = TimeSpan.FromHours(24);

    public async Task CreateRebootRequestAudit(RebootRequestAudit request)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            await db.RebootRequestAudits.AddAsync(request);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to save reboot request audit: " + ex.Message, "WorkspacesService", "CreateRebootRequestAudit", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Keeps the local copy in step with the cloud tag just written: a WorkSpace holds one value
    /// per key, as in AWS, so an existing row with the same key takes the new value instead of a
    /// second row being added. Returns the row saved.
    /// </summary>
    public async Task<PortalTag> CreateTag(PortalTag tag)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            var existing = await db.Tags.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == tag.DirectoryWorkspaceId && x.TagName == tag.TagName);
            if (existing != null)
            {
                existing.TagValue = tag.TagValue;
                await db.SaveChangesAsync();
                return existing;
            }

            if (string.IsNullOrEmpty(tag.TenantId))
            {
                tag.TenantId = await db.DirectoryWorkspaces
                    .Where(x => x.DirectoryWorkspaceId == tag.DirectoryWorkspaceId)
                    .Select(x => x.TenantId)
                    .FirstOrDefaultAsync();
            }

            await db.Tags.AddAsync(tag);
            await db.SaveChangesAsync();
            return tag;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to save WorkSpace tag: " + ex.Message, "WorkspacesService", "CreateTag", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Removes every local row with this key on the WorkSpace, whatever its value.
    /// </summary>
    public async Task DeleteTag(int workspaceId, string keyName)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var tags = await db.Tags.Where(x => x.DirectoryWorkspaceId == workspaceId && x.TagName == keyName).ToListAsync();
            db.Tags.RemoveRange(tags);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to delete WorkSpace tag: " + ex.Message, "WorkspacesService", "DeleteTag", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// The bundle and image of each WorkSpace. Each filter is applied only when it has a value. The
    /// image is the bundle's image name where the image is known, else its id; it stays null when
    /// the bundle is not held for that region.
    /// </summary>
    public async Task<List<BundleImage>> GetBundleImageData(string account, string region, string directoryId, string bundleId)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            var query = db.DirectoryWorkspaces.AsNoTracking();
            if (!string.IsNullOrEmpty(account))
                query = query.Where(x => x.Account == account);
            if (!string.IsNullOrEmpty(region))
                query = query.Where(x => x.Region == region);
            if (!string.IsNullOrEmpty(directoryId))
                query = query.Where(x => x.DirectoryId == directoryId);
            if (!string.IsNullOrEmpty(bundleId))
                query = query.Where(x => x.BundleId == bundleId);

            var rows = await query
                .Select(x => new BundleImage
                {
                    Id = x.DirectoryWorkspaceId,
                    WorkSpace = x.WorkSpId,
                    User = x.Username,
                    Bundle = x.BundleId,
                    Region = x.Region,
                    Account = x.Account,
                    Directory = x.DirectoryId
                })
                .ToListAsync();

            var bundleIds = rows.Select(x => x.Bundle).Where(x => x != null).Distinct().ToList();
            var bundles = await db.Bundles.AsNoTracking()
                .Where(x => bundleIds.Contains(x.BundleId) && x.ImageId != null)
                .Select(x => new { x.BundleId, x.Region, x.ImageId })
                .ToListAsync();

            var imageIds = bundles.Select(x => x.ImageId).Distinct().ToList();
            var imageNames = (await db.Images.AsNoTracking()
                    .Where(x => imageIds.Contains(x.ImageId) && x.Name != null)
                    .Select(x => new { x.ImageId, x.Name })
                    .ToListAsync())
                .GroupBy(x => x.ImageId)
                .ToDictionary(x => x.Key, x => x.First().Name);

            foreach (var row in rows)
            {
                var bundle = bundles.FirstOrDefault(x => x.BundleId == row.Bundle && x.Region == row.Region);
                if (bundle != null)
                {
                    row.Image = imageNames.TryGetValue(bundle.ImageId, out var name) ? name : bundle.ImageId;
                }
            }

            return rows.OrderBy(x => x.Region).ThenBy(x => x.Bundle).ThenBy(x => x.Image).ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read bundle image data: " + ex.Message, "WorkspacesService", "GetBundleImageData", LoggingSeverity.Error, ex);
            return new List<BundleImage>();
        }
    }

    /// <summary>
    /// Computer accounts under each directory's WorkSpaces OU whose name no WorkSpace has, read with
    /// the directory's own service account. A directory that cannot be read is logged and skipped.
    /// With ping set each one is pinged once, so the report can tell live machines from stale ones.
    /// </summary>
    public async Task<List<ComputerObject>> GetComputeObjectsWithNoWorkspace(bool ping)
    {
        var result = new List<ComputerObject>();

        try
        {
            using var db = _contextFactory.CreateDbContext();

            var directories = await db.Directories.AsNoTracking()
                .Where(x => x.DirectoryOU != null && x.DirectoryOU != "")
                .ToListAsync();
            var directoryAccounts = await db.DirectoryAccounts.AsNoTracking().ToListAsync();
            var computerNames = (await db.DirectoryWorkspaces.AsNoTracking()
                    .Where(x => x.ComputerName != null)
                    .Select(x => x.ComputerName)
                    .ToListAsync())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var directory in directories)
            {
                var directoryAccount = directoryAccounts.FirstOrDefault(x => x.DirectoryId == directory.DirectoryId);
                if (directoryAccount == null || !directoryAccount.ADIntegrated)
                {
                    continue;
                }

                try
                {
                    using var ctx = new PrincipalContext(ContextType.Domain, directoryAccount.NetBios, directory.DirectoryOU, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                    using var searcher = new PrincipalSearcher(new ComputerPrincipal(ctx));

                    foreach (var computer in searcher.FindAll().OfType<ComputerPrincipal>())
                    {
                        if (string.IsNullOrEmpty(computer.Name) || computerNames.Contains(computer.Name))
                        {
                            continue;
                        }

                        var computerObject = new ComputerObject
                        {
                            Name = computer.Name,
                            Description = computer.Description,
                            DistinguishedName = computer.DistinguishedName,
                            DirectoryId = directory.DirectoryId,
                            Directory = directory.DirectoryName,
                            Enabled = computer.Enabled,
                            LastLogon = computer.LastLogon
                        };

                        if (ping)
                        {
                            computerObject.PingStatus = await PingComputerObject(computer.Name);
                        }

                        result.Add(computerObject);
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog($"Unable to read computer objects of directory {directory.DirectoryId}: {ex.Message}", "WorkspacesService", "GetComputeObjectsWithNoWorkspace", LoggingSeverity.Error, ex);
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list computer objects with no WorkSpace: " + ex.Message, "WorkspacesService", "GetComputeObjectsWithNoWorkspace", LoggingSeverity.Error, ex);
        }

        return result.OrderBy(x => x.Directory).ThenBy(x => x.Name).ToList();
    }

    /// <summary>
    /// "Online" when the host answers within two seconds, else the reply status, or "Unreachable"
    /// when the ping itself fails (unknown name, no permission to ping).
    /// </summary>
    private static async Task<string> PingComputerObject(string hostName)
    {
        try
        {
            using var pinger = new Ping();
            var reply = await pinger.SendPingAsync(hostName, 2000);
            return reply.Status == IPStatus.Success ? "Online" : reply.Status.ToString();
        }
        catch (Exception)
        {
            return "Unreachable";
        }
    }

    /// <summary>
    /// One page of the WorkSpaces the signed-in user's roles may see (request.Username), narrowed
    /// by the filter, ordered by the filter's Sort (a WorkspaceItem member name) and SortDir
    /// ("desc" descends), then by key so pages never overlap. PageNumber starts at 1. TotalRecords
    /// counts every match before paging. Errors are logged and thrown on, so the caller's retry
    /// sees them.
    /// </summary>
    public async Task<WsmPaginatedResponse<WorkspaceItem>> GetFilteredOrderedWorkspaceList(WorkspaceDataRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            var query = ApplyWorkspaceListFilters(db, db.DirectoryWorkspaces.AsNoTracking(), request);

            var response = new WsmPaginatedResponse<WorkspaceItem>
            {
                PageNumber = request.PageNumber,
                RecordsDisplayed = request.RecordsDisplayed,
                TotalRecords = await query.CountAsync(cancellationToken)
            };

            var skip = Math.Max(0, (request.PageNumber - 1) * request.RecordsDisplayed);
            var workspaces = await OrderWorkspaceList(query, request.Filter)
                .Skip(skip)
                .Take(request.RecordsDisplayed)
                .ToListAsync(cancellationToken);

            var tags = await LoadWorkspaceItemTags(db, workspaces.Select(x => x.DirectoryWorkspaceId).ToList(), cancellationToken);

            response.Result = workspaces.Select(x => MapWorkspaceItem(x, tags)).ToList();
            return response;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list WorkSpaces: " + ex.Message, "WorkspacesService", "GetFilteredOrderedWorkspaceList", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// The workspace list's filters, shared by the page and its export: the user's role scope
    /// first, then each filter that has a value. Search matches any of the names, ids and addresses
    /// shown, or a tag's name or value, ignoring case; WorkSpaceType 1 keeps primary desktops and
    /// 2 the standby ones; Agent keeps desktops with (true) or without (false) an agent report;
    /// CreatedDate keeps those created on or after that day; a null in ApProfile matches desktops
    /// that no auto-provision profile made.
    /// </summary>
    private static IQueryable<DirectoryWorkspace> ApplyWorkspaceListFilters(WsmContext db, IQueryable<DirectoryWorkspace> query, WorkspaceDataRequest request)
    {
        query = new DirectoryWorkspaceRoleFilter(db).FilterQuery(query, request.Username);

        var filter = request.Filter;
        if (filter == null)
        {
            return query;
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            query = ApplyWorkspaceListSearch(db, query, filter.Search.Trim());
        }

        if (filter.WorkSpaceType == 1)
            query = query.Where(x => !x.SecondaryWorkSpace);
        else if (filter.WorkSpaceType == 2)
            query = query.Where(x => x.SecondaryWorkSpace);

        if (!string.IsNullOrEmpty(filter.RunningMode))
            query = query.Where(x => x.RunningMode == filter.RunningMode);

        if (filter.Agent.HasValue)
            query = filter.Agent.Value ? query.Where(x => x.AgentTimestamp != null) : query.Where(x => x.AgentTimestamp == null);

        if (filter.CreatedDate.HasValue)
        {
            var createdFrom = filter.CreatedDate.Value.Date;
            query = query.Where(x => x.CreateDate >= createdFrom);
        }

        if (filter.Region?.Count > 0)
            query = query.Where(x => filter.Region.Contains(x.Region));

        if (filter.ComputeType?.Count > 0)
            query = query.Where(x => filter.ComputeType.Contains(x.ComputeTypeName));

        if (filter.State?.Count > 0)
            query = query.Where(x => filter.State.Contains(x.State));

        if (filter.Directory?.Count > 0)
            query = query.Where(x => filter.Directory.Contains(x.DirectoryId));

        if (filter.Account?.Count > 0)
            query = query.Where(x => filter.Account.Contains(x.Account));

        if (filter.ApProfile?.Count > 0)
        {
            var profiles = filter.ApProfile.Where(x => x.HasValue).Select(x => x.Value).ToList();
            var withoutProfile = filter.ApProfile.Any(x => !x.HasValue);
            query = query.Where(x => (x.ApProfileId != null && profiles.Contains(x.ApProfileId.Value)) || (withoutProfile && x.ApProfileId == null));
        }

        return query;
    }

    /// <summary>
    /// SQL Server compares with its case-insensitive collation, named explicitly on the tag
    /// columns (TagQueryHelper); other databases compare lower-cased text.
    /// </summary>
    private static IQueryable<DirectoryWorkspace> ApplyWorkspaceListSearch(WsmContext db, IQueryable<DirectoryWorkspace> query, string search)
    {
        if (db.Database.IsSqlServer())
        {
            return query.Where(x =>
                x.ComputerName.Contains(search) ||
                x.WorkSpId.Contains(search) ||
                x.Username.Contains(search) ||
                x.GivenName.Contains(search) ||
                x.Surname.Contains(search) ||
                x.Email.Contains(search) ||
                x.IpAddress.Contains(search) ||
                x.RegCode.Contains(search) ||
                x.BundleId.Contains(search) ||
                db.Tags.Any(t => t.DirectoryWorkspaceId == x.DirectoryWorkspaceId &&
                                 (EF.Functions.Collate(t.TagName, TagQueryHelper.CaseInsensitiveCollation).Contains(search) ||
                                  EF.Functions.Collate(t.TagValue, TagQueryHelper.CaseInsensitiveCollation).Contains(search))));
        }

        var term = search.ToLower();
        return query.Where(x =>
            x.ComputerName.ToLower().Contains(term) ||
            x.WorkSpId.ToLower().Contains(term) ||
            x.Username.ToLower().Contains(term) ||
            x.GivenName.ToLower().Contains(term) ||
            x.Surname.ToLower().Contains(term) ||
            x.Email.ToLower().Contains(term) ||
            x.IpAddress.ToLower().Contains(term) ||
            x.RegCode.ToLower().Contains(term) ||
            x.BundleId.ToLower().Contains(term) ||
            db.Tags.Any(t => t.DirectoryWorkspaceId == x.DirectoryWorkspaceId &&
                             (t.TagName.ToLower().Contains(term) || t.TagValue.ToLower().Contains(term))));
    }

    /// <summary>
    /// Orders by the WorkspaceItem member named in Sort (ComputerName when none or unknown), then
    /// by DirectoryWorkspaceId so equal values page consistently.
    /// </summary>
    private static IQueryable<DirectoryWorkspace> OrderWorkspaceList(IQueryable<DirectoryWorkspace> query, WorkspaceDataFilterRequest filter)
    {
        var descending = string.Equals(filter?.SortDir, "desc", StringComparison.OrdinalIgnoreCase);

        IOrderedQueryable<DirectoryWorkspace> ordered = filter?.Sort switch
        {
            nameof(WorkspaceItem.Account) => OrderWorkspaceListBy(query, x => x.Account, descending),
            nameof(WorkspaceItem.Region) => OrderWorkspaceListBy(query, x => x.Region, descending),
            nameof(WorkspaceItem.WorkSpId) => OrderWorkspaceListBy(query, x => x.WorkSpId, descending),
            nameof(WorkspaceItem.MmrDescription) or nameof(WorkspaceItem.Secondary) => OrderWorkspaceListBy(query, x => x.SecondaryWorkSpace, descending),
            nameof(WorkspaceItem.RegCode) => OrderWorkspaceListBy(query, x => x.RegCode, descending),
            nameof(WorkspaceItem.Username) => OrderWorkspaceListBy(query, x => x.Username, descending),
            nameof(WorkspaceItem.Name) => descending
                ? query.OrderByDescending(x => x.GivenName).ThenByDescending(x => x.Surname)
                : query.OrderBy(x => x.GivenName).ThenBy(x => x.Surname),
            nameof(WorkspaceItem.IpAddress) => OrderWorkspaceListBy(query, x => x.IpAddress, descending),
            nameof(WorkspaceItem.ComputeTypeName) => OrderWorkspaceListBy(query, x => x.ComputeTypeName, descending),
            nameof(WorkspaceItem.RunningMode) => OrderWorkspaceListBy(query, x => x.RunningMode, descending),
            nameof(WorkspaceItem.BundleId) => OrderWorkspaceListBy(query, x => x.BundleId, descending),
            nameof(WorkspaceItem.State) => OrderWorkspaceListBy(query, x => x.State, descending),
            nameof(WorkspaceItem.LastActivity) => OrderWorkspaceListBy(query, x => x.LastConnect, descending),
            nameof(WorkspaceItem.DirectoryId) => OrderWorkspaceListBy(query, x => x.DirectoryId, descending),
            nameof(WorkspaceItem.Updated) => OrderWorkspaceListBy(query, x => x.Updatetime, descending),
            nameof(WorkspaceItem.Protocol) => OrderWorkspaceListBy(query, x => x.Protocol, descending),
            nameof(WorkspaceItem.Agent) => OrderWorkspaceListBy(query, x => x.AgentTimestamp, descending),
            nameof(WorkspaceItem.CreatedDate) => OrderWorkspaceListBy(query, x => x.CreateDate, descending),
            nameof(WorkspaceItem.UnusedDays) => OrderWorkspaceListBy(query, x => x.UnusedDays, descending),
            nameof(WorkspaceItem.RebootTime) => OrderWorkspaceListBy(query, x => x.RebootTime, descending),
            nameof(WorkspaceItem.RootVolume) => OrderWorkspaceListBy(query, x => x.RootVolume, descending),
            nameof(WorkspaceItem.UserVolume) => OrderWorkspaceListBy(query, x => x.UserVolume, descending),
            nameof(WorkspaceItem.Email) => OrderWorkspaceListBy(query, x => x.Email, descending),
            nameof(WorkspaceItem.AutoProvisioned) => OrderWorkspaceListBy(query, x => x.ApProfileId != null, descending),
            nameof(WorkspaceItem.RootVolumeEncryptionEnabled) => OrderWorkspaceListBy(query, x => x.RootVolumeEncryptionEnabled, descending),
            nameof(WorkspaceItem.UserVolumeEncryptionEnabled) => OrderWorkspaceListBy(query, x => x.UserVolumeEncryptionEnabled, descending),
            _ => OrderWorkspaceListBy(query, x => x.ComputerName, descending)
        };

        return ordered.ThenBy(x => x.DirectoryWorkspaceId);
    }

    private static IOrderedQueryable<DirectoryWorkspace> OrderWorkspaceListBy<TKey>(IQueryable<DirectoryWorkspace> query, Expression<Func<DirectoryWorkspace, TKey>> key, bool descending) =>
        descending ? query.OrderByDescending(key) : query.OrderBy(key);

    /// <summary>
    /// The local tags of the given WorkSpaces by name; a name held twice keeps its first value.
    /// </summary>
    private static async Task<Dictionary<int, Dictionary<string, string>>> LoadWorkspaceItemTags(WsmContext db, List<int> workspaceIds, CancellationToken cancellationToken)
    {
        var rows = await db.Tags.AsNoTracking()
            .Where(x => workspaceIds.Contains(x.DirectoryWorkspaceId) && x.TagName != null)
            .OrderBy(x => x.Id)
            .Select(x => new { x.DirectoryWorkspaceId, x.TagName, x.TagValue })
            .ToListAsync(cancellationToken);

        return rows
            .GroupBy(x => x.DirectoryWorkspaceId)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(x => x.TagName).ToDictionary(x => x.Key, x => x.First().TagValue));
    }

    /// <summary>
    /// One list/export row. MmrDescription says which half of a multi-region pair the desktop is
    /// ("Secondary" for the standby one, else "Primary"); AutoProvisioned means an auto-provision
    /// profile made it.
    /// </summary>
    private static WorkspaceItem MapWorkspaceItem(DirectoryWorkspace workspace, Dictionary<int, Dictionary<string, string>> tags) => new()
    {
        Account = workspace.Account,
        Region = workspace.Region,
        ComputerName = workspace.ComputerName,
        WorkSpId = workspace.WorkSpId,
        MmrDescription = workspace.SecondaryWorkSpace ? "Secondary" : "Primary",
        RegCode = workspace.RegCode,
        Username = workspace.Username,
        Name = workspace.DisplayName?.Trim(),
        IpAddress = workspace.IpAddress,
        ComputeTypeName = workspace.ComputeTypeName,
        RunningMode = workspace.RunningMode,
        BundleId = workspace.BundleId,
        State = workspace.State,
        LastActivity = workspace.LastConnect,
        DirectoryId = workspace.DirectoryId,
        Updated = workspace.Updatetime,
        Protocol = workspace.Protocol,
        Agent = workspace.AgentTimestamp,
        CreatedDate = workspace.CreateDate,
        UnusedDays = workspace.UnusedDays,
        RebootTime = workspace.RebootTime,
        RootVolume = workspace.RootVolume,
        UserVolume = workspace.UserVolume,
        Email = workspace.Email,
        AutoProvisioned = workspace.ApProfileId.HasValue,
        RootVolumeEncryptionEnabled = workspace.RootVolumeEncryptionEnabled,
        UserVolumeEncryptionEnabled = workspace.UserVolumeEncryptionEnabled,
        Secondary = workspace.SecondaryWorkSpace,
        Tags = tags.TryGetValue(workspace.DirectoryWorkspaceId, out var workspaceTags) ? workspaceTags : new Dictionary<string, string>()
    };

    /// <summary>
    /// The orphaned WorkSpaces (user gone from the directory) that the user's roles may see.
    /// </summary>
    public async Task<List<DirectoryWorkspace>> GetOrphanedWorkspaces(string username)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var query = new DirectoryWorkspaceRoleFilter(db).FilterQuery(db.DirectoryWorkspaces.AsNoTracking(), username);
            return await query.Where(x => x.Orphaned).OrderBy(x => x.Username).ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list orphaned WorkSpaces: " + ex.Message, "WorkspacesService", "GetOrphanedWorkspaces", LoggingSeverity.Error, ex);
            return new List<DirectoryWorkspace>();
        }
    }

    /// <summary>
    /// WorkSpaces running cold: AlertCount below zero counts consecutive evaluations at or under
    /// both low thresholds, so they have more compute than they use. Longest streak first.
    /// </summary>
    public async Task<List<WorkspacePerformance>> GetOverprovisioned() =>
        await GetWorkspacePerformance(x => x.AlertCount < 0, descendingAlerts: false, "GetOverprovisioned");

    /// <summary>
    /// WorkSpaces running hot: AlertCount above zero counts consecutive evaluations at or over a
    /// high threshold, so they need more compute. Longest streak first.
    /// </summary>
    public async Task<List<WorkspacePerformance>> GetUnderprovisioned() =>
        await GetWorkspacePerformance(x => x.AlertCount > 0, descendingAlerts: true, "GetUnderprovisioned");

    private async Task<List<WorkspacePerformance>> GetWorkspacePerformance(Expression<Func<DirectoryWorkspace, bool>> streak, bool descendingAlerts, string function)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var query = db.DirectoryWorkspaces.AsNoTracking().Where(streak);
            query = descendingAlerts ? query.OrderByDescending(x => x.AlertCount) : query.OrderBy(x => x.AlertCount);

            return await query
                .Select(x => new WorkspacePerformance
                {
                    DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                    WorkSpId = x.WorkSpId,
                    ComputerName = x.ComputerName,
                    Username = x.Username,
                    Account = x.Account,
                    Region = x.Region,
                    DirectoryId = x.DirectoryId,
                    ComputeTypeName = x.ComputeTypeName,
                    ChangeTypeTo = x.ChangeTypeTo,
                    AP = x.AP,
                    AM = x.AM,
                    AlertCount = x.AlertCount,
                    AutoChangeAlertTime = x.AutoChangeAlertTime
                })
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace performance: " + ex.Message, "WorkspacesService", function, LoggingSeverity.Error, ex);
            return new List<WorkspacePerformance>();
        }
    }

    /// <summary>
    /// One process's CPU and memory samples on one WorkSpace over the 24 hours from date (end
    /// exclusive), oldest first, as Stat points for the process graph.
    /// </summary>
    public async Task<List<Stat>> GetProcessHistory(string computerName, string processName, DateTime date)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var to = date.AddHours(24);

            return await db.WorkspaceProcesses.AsNoTracking()
                .Where(x => x.ComputeTypeName == computerName && x.ProcessName == processName && x.CreatedDate >= date && x.CreatedDate < to)
                .OrderBy(x => x.CreatedDate)
                .Select(x => new Stat { ComputeTypeName = x.ComputeTypeName, Username = x.Username, ProcessorInUse = x.ProcessorUsage, MemoryInUse = x.MemoryUsage, Updatetime = x.CreatedDate })
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read process history: " + ex.Message, "WorkspacesService", "GetProcessHistory", LoggingSeverity.Error, ex);
            return new List<Stat>();
        }
    }

    /// <summary>
    /// The WorkSpaces the user's roles may see that have reported an uptime, longest running first.
    /// </summary>
    public async Task<List<DirectoryWorkspace>> GetRunningHours(string username)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var query = new DirectoryWorkspaceRoleFilter(db).FilterQuery(db.DirectoryWorkspaces.AsNoTracking(), username);
            return await query.Where(x => x.Uptime != null).OrderByDescending(x => x.Uptime).ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list running hours: " + ex.Message, "WorkspacesService", "GetRunningHours", LoggingSeverity.Error, ex);
            return new List<DirectoryWorkspace>();
        }
    }

    public async Task<PortalTag> GetTag(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.Tags.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<PortalTag> GetTag(int workspaceId, string keyName)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.Tags.AsNoTracking().FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == workspaceId && x.TagName == keyName);
    }

    public async Task<DescribeTagsResponse> GetTags(string WorkSpaceId, IAmazonWorkSpaces client)
    {
        try
        {
            return await client.DescribeTagsAsync(new DescribeTagsRequest { ResourceId = WorkSpaceId });
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "WorkspacesService", "GetTags", LoggingSeverity.Error, ex, LogSource.Api);
            throw;
        }
    }

    public DirectoryWorkspace? GetWorkspace(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryWorkspaces.AsNoTracking().FirstOrDefault(x => x.DirectoryWorkspaceId == id);
    }

    public async Task<DirectoryWorkspace?> GetWorkspace(string computerName)
    {
        if (string.IsNullOrEmpty(computerName))
        {
            return null;
        }

        using var db = _contextFactory.CreateDbContext();
        return await db.DirectoryWorkspaces.AsNoTracking().FirstOrDefaultAsync(x => x.ComputerName == computerName);
    }

    /// <summary>
    /// The agent's activity records (logons, locks …) from this computer since fromDate, newest
    /// first.
    /// </summary>
    public async Task<List<WorkspaceActivity>> GetWorkspaceActivity(string computerName, DateTime fromDate)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.Activities.AsNoTracking()
                .Where(x => x.ComputeTypeName == computerName && x.ActivityTime >= fromDate)
                .OrderByDescending(x => x.ActivityTime)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace activity: " + ex.Message, "WorkspacesService", "GetWorkspaceActivity", LoggingSeverity.Error, ex);
            return new List<WorkspaceActivity>();
        }
    }

    /// <summary>
    /// "Optimised" or "Review" from the WorkSpace's latest billing-hours record, by the cost
    /// optimiser's rule: the month's projected hours (billable hours per day so far times the days
    /// in the month) at or under the threshold on ALWAYS_ON, or at or over it on AUTO_STOP, call
    /// for a review. Empty when no record exists, so the page shows nothing.
    /// </summary>
    public async Task<string> GetWorkSpaceBillingEfficiency(string workSpaceId)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var hours = await db.Hours.AsNoTracking()
                .Where(x => x.WorkspaceID == workSpaceId)
                .OrderByDescending(x => x.DateFetched)
                .FirstOrDefaultAsync();

            if (hours == null)
            {
                return string.Empty;
            }

            var fetched = hours.DateFetched.Date;
            var projectedUse = hours.BillableHours / fetched.Day * DateTime.DaysInMonth(fetched.Year, fetched.Month);

            var alwaysOnUnderused = (hours.InitialMode == "ALWAYS_ON" || hours.NewMode == "ALWAYS_ON") && projectedUse <= hours.UsageThreshold;
            var autoStopOverused = hours.InitialMode == "AUTO_STOP" && hours.NewMode == "AUTO_STOP" && projectedUse >= hours.UsageThreshold;

            return alwaysOnUnderused || autoStopOverused ? "Review" : "Optimised";
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to work out billing efficiency: " + ex.Message, "WorkspacesService", "GetWorkSpaceBillingEfficiency", LoggingSeverity.Error, ex);
            return string.Empty;
        }
    }

    public DirectoryWorkspace? GetWorkspaceByWorkSpId(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryWorkspaces.AsNoTracking().FirstOrDefault(x => x.WorkSpId == id);
    }

    /// <summary>
    /// The WorkSpace with this id when it belongs to the user. Usernames are held as
    /// "DOMAIN\sam" (or a UPN), and API callers may pass either that or the bare sAMAccountName;
    /// case is ignored as the directory ignores it.
    /// </summary>
    public DirectoryWorkspace? GetWorkspaceByWorkSpIdAndUsername(string id, string username)
    {
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(username))
        {
            return null;
        }

        var name = username.ToLower();
        var domainSuffix = "\\" + name;

        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryWorkspaces.AsNoTracking()
            .FirstOrDefault(x => x.WorkSpId == id && (x.Username.ToLower() == name || x.Username.ToLower().EndsWith(domainSuffix)));
    }

    /// <summary>
    /// "Review (Under)" or "Review (Over)" once the hot or cold streak in AlertCount reaches the
    /// alert level, "Review" while a compute type change is recommended (ChangeTypeTo), else
    /// "Optimised". Empty when the WorkSpace is unknown or its agent has sent no averages.
    /// </summary>
    public async Task<string> GetWorkSpacePerformanceEfficiency(string workSpaceId)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var workspace = await db.DirectoryWorkspaces.AsNoTracking()
                .Where(x => x.WorkSpId == workSpaceId)
                .Select(x => new { x.AlertCount, x.ChangeTypeTo, x.AP, x.AM })
                .FirstOrDefaultAsync();

            if (workspace == null || (workspace.AP == null && workspace.AM == null))
            {
                return string.Empty;
            }

            if (workspace.AlertCount >= PerformanceReviewAlertCount)
                return "Review (Under)";
            if (workspace.AlertCount <= -PerformanceReviewAlertCount)
                return "Review (Over)";
            if (!string.IsNullOrEmpty(workspace.ChangeTypeTo))
                return "Review";

            return "Optimised";
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to work out performance efficiency: " + ex.Message, "WorkspacesService", "GetWorkSpacePerformanceEfficiency", LoggingSeverity.Error, ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// The processes with the highest peak CPU on this computer over the last 24 hours, at most
    /// `processes` of them, ties broken by peak memory.
    /// </summary>
    public async Task<List<WorkSpaceHighProcess>> GetWorkSpaceCpuProcesses(string computerName, int processes)
    {
        try
        {
            var summaries = await SummariseWorkSpaceProcesses(computerName);
            return summaries
                .OrderByDescending(x => x.ProcessorUsage)
                .ThenByDescending(x => x.MemoryUsage)
                .Take(processes)
                .ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace CPU processes: " + ex.Message, "WorkspacesService", "GetWorkSpaceCpuProcesses", LoggingSeverity.Error, ex);
            return new List<WorkSpaceHighProcess>();
        }
    }

    /// <summary>
    /// Every process seen on the computer within HighProcessWindow, with its peak and average CPU
    /// and memory. Averages are truncated, as in the process reports.
    /// </summary>
    private async Task<List<WorkSpaceHighProcess>> SummariseWorkSpaceProcesses(string computerName)
    {
        using var db = _contextFactory.CreateDbContext();
        var from = DateTime.Now.Subtract(HighProcessWindow);

        var rows = await db.WorkspaceProcesses.AsNoTracking()
            .Where(x => x.ComputeTypeName == computerName && x.CreatedDate >= from)
            .Select(x => new { x.ProcessName, x.ProcessorUsage, x.MemoryUsage, x.CreatedDate })
            .ToListAsync();

        return rows
            .GroupBy(x => x.ProcessName)
            .Select(g => new WorkSpaceHighProcess
            {
                ProcessName = g.Key,
                ProcessorUsage = g.Max(x => x.ProcessorUsage),
                AvgProcessorUsage = (int)g.Average(x => x.ProcessorUsage),
                MemoryUsage = g.Max(x => x.MemoryUsage),
                AvgMemoryUsage = (long)g.Average(x => x.MemoryUsage),
                Samples = g.Count(),
                LastSeen = g.Max(x => x.CreatedDate)
            })
            .ToList();
    }

    /// <summary>
    /// The provisioning log of the calendar month of the date given, newest first, as ReportService
    /// reads it.
    /// </summary>
    public async Task<List<WorkspaceProvisionLog>> GetWorkspaceProvisionLogs(DateTime request) =>
        await _reportService.GetWorkspaceProvisionLogs(request);

    /// <summary>
    /// The creation, deletion and other provisioning history of one WorkSpace, newest first.
    /// </summary>
    public async Task<List<WorkspaceProvisionLog>> GetWorkspaceHistory(string workspaceId)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.WorkspaceProvisionLogs.AsNoTracking()
                .Where(x => x.WorkspaceId == workspaceId)
                .OrderByDescending(x => x.LogDate)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace history: " + ex.Message, "WorkspacesService", "GetWorkspaceHistory", LoggingSeverity.Error, ex);
            return new List<WorkspaceProvisionLog>();
        }
    }

    /// <summary>
    /// The WorkSpaces of a signed-in identity: its name matched as a stored username, or its email
    /// as the primary or alternate address. Case is ignored.
    /// </summary>
    public List<DirectoryWorkspace> GetWorkspacesByIdentityName(string identityName, string email)
    {
        var name = identityName?.ToLower() ?? string.Empty;
        var mail = email?.ToLower() ?? string.Empty;

        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryWorkspaces.AsNoTracking()
            .Where(x => (name != "" && x.Username.ToLower() == name) ||
                        (mail != "" && (x.Email.ToLower() == mail || x.AlternateEmail.ToLower() == mail)))
            .OrderBy(x => x.SecondaryWorkSpace)
            .ThenBy(x => x.ComputerName)
            .ToList();
    }

    /// <summary>
    /// The WorkSpaces of "DOMAIN\sam" (as usernames are held), case ignored; primaries first.
    /// </summary>
    public List<DirectoryWorkspace> GetWorkspacesByUsername(string username)
    {
        if (string.IsNullOrEmpty(username))
        {
            return new List<DirectoryWorkspace>();
        }

        var name = username.ToLower();

        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryWorkspaces.AsNoTracking()
            .Where(x => x.Username.ToLower() == name)
            .OrderBy(x => x.SecondaryWorkSpace)
            .ThenBy(x => x.ComputerName)
            .ToList();
    }

    /// <summary>
    /// Every WorkSpace held, standby ones included; the licence check counts these.
    /// </summary>
    public int GetWorkSpacesCount()
    {
        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryWorkspaces.Count();
    }
}
