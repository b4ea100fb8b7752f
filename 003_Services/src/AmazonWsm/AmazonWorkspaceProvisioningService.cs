/*
 * Creates and removes WorkSpaces for directory groups and standby directories, driven by rows in
 * the portal database. AutoProvision reads the enabled profiles, asks the directory for each
 * group's members and calls AutoProvisionWorkSpace once per member, which returns one of the two
 * public constants or an error message. TerminateAutoProvision goes the other way, matching the
 * rows that carry a profile's id against the current members by bare user name. CreateMMR works
 * per replicating directory, in batches of 25. Every method opens its own short-lived contexts
 * from the factory, except AutoProvisionWorkSpace, which writes through the context its caller
 * passes in.
 */
#region Using Directives

using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Enums;

#endregion

namespace Services.AmazonWsm;

/// <summary>
/// Auto provisioning: each enabled AutoProvision profile names a directory group, and every member
/// of it gets a WorkSpace (profile bundle, running mode, encryption and AutoProvisionTags) in the
/// profile's directory, or, with UseMultipleDirectories, in the enabled profile directory with the
/// most free addresses. WorkSpaces made this way carry the profile's id (ApProfileId), which is how
/// TerminateAutoProvision finds the ones whose user has left the group. CreateMMR makes the standby
/// WorkSpaces (multi-region resilience) of directories that replicate to a standby directory.
/// Group membership comes from IActiveDirectoryService.GetGroupMembers.
/// </summary>
public class AmazonWorkspaceProvisioningService(
    IDbContextFactory<WsmContext> contextFactory,
    ILoggingService loggingService,
    IAmazonClientFactory amazonClientFactory,
    IAmazonCoreService amazonCoreService,
    IActiveDirectoryService activeDirectoryService,
    IAmazonServiceFactory amazonServiceFactory,
    ReportService reportService) : IAmazonWorkspaceProvisioningService
{
    /// <summary>
    /// These are AutoProvisionWorkSpace's two non-error results; AutoProvision logs any other
    /// returned string as a failure, so callers compare against these constants.
    /// </summary>
    public const string WorkSpaceExists = "WorkSpace Exists";
    public const string Pending = "Pending";

    private readonly IActiveDirectoryService _activeDirectoryService = activeDirectoryService;
    private readonly IAmazonClientFactory _amazonClientFactory = amazonClientFactory;
    private readonly IAmazonCoreService _amazonCoreService = amazonCoreService;
    private readonly IAmazonServiceFactory _amazonServiceFactory = amazonServiceFactory;
    private readonly IDbContextFactory<WsmContext> _contextFactory = contextFactory;
    private readonly ILoggingService _loggingService = loggingService;
    private readonly ReportService _reportService = reportService;

    /// <summary>
    /// One pass over the enabled profiles. A member who already has a WorkSpace in one of the
    /// profile's directories is left alone; each profile is tried on its own, so one failing
    /// profile is logged and the others still run.
    /// </summary>
    public async Task AutoProvision()
    {
        // The profiles are read in a context that is disposed before the slow per-member work
        // starts; Directories is included because ProfileDirectories reads it.
        List<AutoProvision> profiles;
        await using (var db = _contextFactory.CreateDbContext())
        {
            profiles = await db.AutoProvision.AsNoTracking()
                .Include(x => x.Directories)
                .Where(x => x.EnableProfile && x.GroupName != null && x.GroupName != "")
                .ToListAsync();
        }

        foreach (var profile in profiles)
        {
            try
            {
                var directories = ProfileDirectories(profile);
                // Membership is always read from the profile's own DirectoryId, even when the
                // WorkSpaces may go to other directories.
                var members = _activeDirectoryService.GetGroupMembers(profile.DirectoryId, profile.GroupName);

                foreach (var member in members.Where(m => !string.IsNullOrWhiteSpace(m.UserName)))
                {
                    // Each member gets a new context, so if one member's save throws, its added
                    // rows stay in that discarded context and are not saved again with the next
                    // member.
                    await using var db = _contextFactory.CreateDbContext();
                    var result = await AutoProvisionWorkSpace(member.UserName, profile.DirectoryId, directories, profile.BundleId,
                        profile.Mode, profile.EncryptRoot, profile.EncryptUser, profile.Id, db, member.Email);
                    // An existing WorkSpace and an accepted request are both normal outcomes; only
                    // the other results are logged.
                    if (result != WorkSpaceExists && result != Pending)
                    {
                        _loggingService.CreateLog("Auto Provision", $"Auto Provision of {member.UserName} (group {profile.GroupName}) failed: {result}",
                            null, member.UserName, "System", LoggingSeverity.Warning, nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvision));
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when reading the members or the directories throws, because
                // AutoProvisionWorkSpace catches its own errors. The remaining members of this
                // profile are skipped and the next profile still runs.
                _amazonCoreService.WriteToFile($"AutoProvision error for group {profile.GroupName}: {e.Message} {DateTime.Now}");
                _loggingService.CreateErrorLog($"Auto Provision of group {profile.GroupName} failed: {e.Message}", nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvision), LoggingSeverity.Error, e);
            }
        }
    }

    /// <summary>
    /// Requests one WorkSpace for samaccount and stores it as PENDING with its task, as the other
    /// create paths do. Returns "WorkSpace Exists" when the user already has one in any of the
    /// directories, "Pending" when AWS accepted the request, else AWS's or the check's message.
    /// Rows are saved through the caller's db.
    /// </summary>
    public async Task<string> AutoProvisionWorkSpace(string samaccount, string directoryId, List<string> directoryid,
        string bundleid, string mode, bool root, bool user, int id, WsmContext db, string email = null)
    {
        try
        {
            // The list wins over the single id, which is used only when the list has no non-empty
            // entry. Example: a list holding an empty string and d-2, with id d-1, gives d-2; no
            // list with id d-1 gives d-1.
            var directoryIds = (directoryid ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (directoryIds.Count == 0 && !string.IsNullOrEmpty(directoryId)) directoryIds.Add(directoryId);
            // Nothing is looked up or requested when the user, every directory or the bundle is
            // missing.
            if (string.IsNullOrWhiteSpace(samaccount) || directoryIds.Count == 0 || string.IsNullOrWhiteSpace(bundleid))
                return "Error Details missing";

            // Stored WorkSpaces keep the NETBIOS\sam form or the bare name; either counts.
            var username = samaccount.Substring(samaccount.LastIndexOf('\\') + 1);
            // For samaccount CORP\jdoe, username is jdoe and suffix is \jdoe, so stored rows
            // CORP\jdoe, jdoe and OTHER\jdoe all count as existing. The check covers every
            // candidate directory, not only the one that would be chosen.
            var suffix = "\\" + username;
            if (await db.DirectoryWorkspaces.AnyAsync(x => directoryIds.Contains(x.DirectoryId) &&
                    (x.Username == samaccount || x.Username == username || x.Username.EndsWith(suffix))))
                return WorkSpaceExists;

            // The candidate with the most free addresses; order of the list breaks ties.
            var candidates = await db.Directories.AsNoTracking().Where(x => directoryIds.Contains(x.DirectoryId)).ToListAsync();
            // Example: d-1 with 10 free and d-2 with 40 gives d-2; a null FreeIps counts as 0;
            // with both at 40, d-1 wins because it comes earlier in directoryIds. Ids that have no
            // Directories row simply drop out.
            var directory = candidates
                .OrderByDescending(x => x.FreeIps ?? 0)
                .ThenBy(x => directoryIds.IndexOf(x.DirectoryId))
                .FirstOrDefault();
            if (directory == null)
            {
                _loggingService.CreateErrorLog($"Auto Provision suspended, directory not found ({string.Join(", ", directoryIds)}) user: {samaccount}", nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvisionWorkSpace), LoggingSeverity.Error);
                return "Directory not found";
            }

            // Read only for TemporaryDays; an id that matches no profile leaves
            // TemporaryExpiration null.
            var profile = await db.AutoProvision.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            // Tags without a name are dropped, and a null value is sent as an empty string.
            var tags = await db.AutoProvisionTags.AsNoTracking()
                .Where(x => x.ProfileId == id && x.TagName != null && x.TagName != "")
                .Select(x => new Tag { Key = x.TagName, Value = x.TagValue ?? string.Empty })
                .ToListAsync();

            // AWS gets the bare user name, while the stored rows keep samaccount as it was passed
            // in.
            var workspaceRequest = new WorkspaceRequest
            {
                BundleId = bundleid,
                DirectoryId = directory.DirectoryId,
                UserName = username,
                WorkspaceProperties = new WorkspaceProperties { RunningMode = mode },
                RootVolumeEncryptionEnabled = root,
                UserVolumeEncryptionEnabled = user
            };
            // The key is set only when a volume is encrypted; with both flags false the request
            // carries none.
            if (root || user)
            {
                // The AWS-managed key unless custom keys are on and the directory's account holds one.
                var kmsKey = "alias/aws/workspaces";
                // The first CustomSettings row decides; a missing row counts as custom keys turned
                // off.
                if ((await db.CustomSettings.AsNoTracking().FirstOrDefaultAsync())?.CustomKMSKey == true)
                {
                    // The key comes from the chosen directory's DirectoryAccounts row; an empty or
                    // missing key keeps the AWS-managed alias.
                    var savedKey = (await db.DirectoryAccounts.AsNoTracking().FirstOrDefaultAsync(x => x.DirectoryId == directory.DirectoryId))?.KMSKey;
                    if (!string.IsNullOrEmpty(savedKey)) kmsKey = savedKey;
                }

                workspaceRequest.VolumeEncryptionKey = kmsKey;
            }

            if (tags.Count > 0) workspaceRequest.Tags = tags;

            // The client is built for the chosen directory's account and region, which need not be
            // those of the profile's DirectoryId.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(directory.AccountId, directory.DirectoryRegion);
            _amazonCoreService.WriteToFile($"Requesting Auto Provision WorkSpace {samaccount} {DateTime.Now}");
            var response = await client.CreateWorkspacesAsync(new CreateWorkspacesRequest { Workspaces = new List<WorkspaceRequest> { workspaceRequest } });

            // The request holds one WorkSpace, so the first failed entry is its failure. Nothing
            // is stored, and AWS's message is returned, or a fixed one when that message is blank.
            if (response.FailedRequests?.Any() == true)
            {
                var failed = response.FailedRequests.First();
                _loggingService.CreateErrorLog($"Auto Provision create WorkSpace failed for {samaccount}: {failed.ErrorMessage}", nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvisionWorkSpace), LoggingSeverity.Error);
                return string.IsNullOrWhiteSpace(failed.ErrorMessage) ? "AWS rejected the WorkSpace creation request" : failed.ErrorMessage;
            }

            var pending = response.PendingRequests?.FirstOrDefault();
            // Anything other than a pending entry with an id and state PENDING counts as a failure
            // and stores nothing.
            if (pending == null || string.IsNullOrWhiteSpace(pending.WorkspaceId) ||
                !string.Equals(pending.State?.Value, "PENDING", StringComparison.OrdinalIgnoreCase))
            {
                _loggingService.CreateErrorLog($"Auto Provision create WorkSpace for {samaccount}: AWS returned no pending WorkSpace", nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvisionWorkSpace), LoggingSeverity.Error);
                return pending?.ErrorMessage ?? "AWS did not return a pending WorkSpace request";
            }

            var wsid = pending.WorkspaceId;
            // FindADUser may return null, and an empty ADUser then leaves the name fields null; an
            // e-mail passed in always takes precedence over the directory's.
            var adUser = _activeDirectoryService.FindADUser(samaccount, directory.DirectoryId) ?? new ADUser();
            var mail = !string.IsNullOrEmpty(email) ? email : adUser.Email;

            // The task and the WorkSpace row are added to the caller's context and written by the
            // single SaveChangesAsync below, which EF Core runs in one transaction, so neither is
            // stored without the other.
            db.PortalTasks.Add(new PortalTask
            {
                UpdateTime = DateTime.Now,
                Step = (int)TaskStep.WorkSpaceRequested,
                UserName = samaccount,
                DirectoryId = directory.DirectoryId,
                RunningMode = mode,
                BundleId = bundleid,
                CreateWorkpace = true,
                WorkSpaceCreated = true,
                Email = mail,
                Surname = adUser.LastName,
                FirstName = adUser.FirstName,
                Initiator = "Auto Provision",
                workspaceid = wsid,
                Account = directory.AccountId,
                EncryptRoot = root,
                EncryptUser = user
            });
            // ApProfileId = id is the value TerminateAutoProvision later selects on. With
            // TemporaryDays 30 the row expires 30 days from now; 0 or null leaves no expiration.
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace
            {
                DirectoryId = directory.DirectoryId,
                Username = samaccount,
                RunningMode = mode,
                BundleId = bundleid,
                State = "PENDING",
                WorkSpId = wsid,
                Updatetime = DateTime.Now,
                UnusedDays = 0,
                ComputerName = "PENDING",
                ComputeTypeName = "PENDING",
                IpAddress = "PENDING",
                Region = directory.DirectoryRegion,
                RegCode = directory.DirectoryCode,
                RegCodeAlias = directory.ConnectionAlias,
                Account = directory.AccountId,
                CreateDate = DateTime.Now,
                Email = mail,
                GivenName = adUser.FirstName,
                Surname = adUser.LastName,
                ApProfileId = id,
                RootVolumeEncryptionEnabled = root,
                UserVolumeEncryptionEnabled = user,
                TemporaryExpiration = profile?.TemporaryDays > 0 ? DateTime.Now.AddDays(profile.TemporaryDays.Value) : null
            });
            await db.SaveChangesAsync();

            _loggingService.CreateLog("Auto Provision", $"Auto Provision WorkSpace started for {samaccount} / {wsid}", wsid, samaccount, "System",
                LoggingSeverity.Information, nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvisionWorkSpace));
            // The creation history is written only after the save succeeds; a failed save lands in
            // the catch below instead.
            _reportService.LogCreation(wsid, samaccount, WorkspaceHistoryAction.Created);
            return Pending;
        }
        catch (Exception e)
        {
            // The exception message becomes the result, which AutoProvision then logs as a
            // failure.
            _amazonCoreService.WriteToFile($"AutoProvision WorkSpace error for {samaccount}: {e.Message} {DateTime.Now}");
            _loggingService.CreateErrorLog($"Auto Provision WorkSpace for {samaccount} failed: {e.Message}", nameof(AmazonWorkspaceProvisioningService), nameof(AutoProvisionWorkSpace), LoggingSeverity.Error, e);
            return e.Message;
        }
    }

    /// <summary>
    /// For every directory that replicates to a standby directory, asks AWS for a standby WorkSpace
    /// of each primary that has none (the same rule as the stand-by report: no SecondaryWorkSpId,
    /// or one that is not a WorkSpace of the standby directory), leaving out those tagged
    /// NoStandBy. Accepted standbys are stored as PENDING secondary rows and linked from their
    /// primary.
    /// </summary>
    public async Task CreateMMR()
    {
        List<Models.Directory> directories;
        await using (var db = _contextFactory.CreateDbContext())
        {
            directories = await db.Directories.AsNoTracking()
                .Where(x => x.ReplicateToStandBy && x.StandByDirectoryId != null && x.StandByDirectoryId != "")
                .ToListAsync();
        }

        foreach (var directory in directories)
        {
            try
            {
                // One context per directory. Its rows stay tracked so that the SecondaryWorkSpId
                // set below is saved, and a failure in one directory leaves the other directories
                // unaffected.
                await using var db = _contextFactory.CreateDbContext();
                var standbyDirectory = await db.Directories.AsNoTracking().FirstOrDefaultAsync(x => x.DirectoryId == directory.StandByDirectoryId);
                // A standby directory that is missing from the local table is skipped with a
                // warning, because the stored rows need its region, code and account.
                if (standbyDirectory == null)
                {
                    _loggingService.CreateErrorLog($"Standby directory {directory.StandByDirectoryId} of {directory.DirectoryId} is not known", nameof(AmazonWorkspaceProvisioningService), nameof(CreateMMR), LoggingSeverity.Warning);
                    continue;
                }

                var standbyIds = await db.DirectoryWorkspaces.Where(x => x.DirectoryId == standbyDirectory.DirectoryId).Select(x => x.WorkSpId).ToListAsync();
                // Loaded with tracking, unlike the other queries, because SecondaryWorkSpId is
                // changed on these entities. The NoStandBy filter runs in memory after the load
                // and matches the tag name exactly. A primary whose SecondaryWorkSpId names an id
                // absent from the standby directory, such as ws-9 when only ws-1 is stored there,
                // is requested again.
                var primaries = (await db.DirectoryWorkspaces.Include(x => x.WorkspaceTags)
                        .Where(x => x.DirectoryId == directory.DirectoryId && !x.SecondaryWorkSpace && x.WorkSpId != null)
                        .ToListAsync())
                    .Where(p => !p.WorkspaceTags.Any(t => t.TagName == "NoStandBy"))
                    .Where(p => string.IsNullOrEmpty(p.SecondaryWorkSpId) || !standbyIds.Contains(p.SecondaryWorkSpId))
                    .ToList();
                if (primaries.Count == 0) continue;

                var client = await _amazonClientFactory.CreateWorkSpacesClient(directory.AccountId, directory.DirectoryRegion);
                // At most 25 primaries go in each request: 60 go out as 25, 25 and 10.
                foreach (var batch in primaries.Chunk(25))
                {
                    // The request is made in the primary's account and region; a primary with
                    // either volume encrypted passes its KmsArn, and any other primary passes no
                    // key.
                    var response = await client.CreateStandbyWorkspacesAsync(new CreateStandbyWorkspacesRequest
                    {
                        PrimaryRegion = directory.DirectoryRegion,
                        StandbyWorkspaces = batch.Select(p => new StandbyWorkspace
                        {
                            PrimaryWorkspaceId = p.WorkSpId,
                            DirectoryId = standbyDirectory.DirectoryId,
                            VolumeEncryptionKey = p.RootVolumeEncryptionEnabled || p.UserVolumeEncryptionEnabled ? p.KmsArn : null
                        }).ToList()
                    });

                    // Failed standbys are only logged; because their primary stays unlinked, the
                    // next run asks for them again.
                    foreach (var failed in response.FailedStandbyRequests ?? new List<FailedCreateStandbyWorkspacesRequest>())
                    {
                        _loggingService.CreateLog("Create Standby", $"Standby for {failed.StandbyWorkspaceRequest?.PrimaryWorkspaceId} failed: {failed.ErrorMessage}",
                            failed.StandbyWorkspaceRequest?.PrimaryWorkspaceId, null, "System", LoggingSeverity.Warning, nameof(AmazonWorkspaceProvisioningService), nameof(CreateMMR));
                    }

                    // A pending standby names its user, not its primary; users are unique in a directory.
                    foreach (var pending in response.PendingStandbyRequests ?? new List<PendingCreateStandbyWorkspacesRequest>())
                    {
                        // Example: primary CORP\jdoe matches a pending UserName of jdoe, whatever
                        // the case. An unmatched pending standby is neither stored nor linked.
                        var primary = batch.FirstOrDefault(p => string.Equals(p.Username?.Substring(p.Username.LastIndexOf('\\') + 1), pending.UserName, StringComparison.OrdinalIgnoreCase));
                        if (primary == null) continue;

                        // Once the new row sits in the standby directory, this link marks the
                        // primary as covered on the next run.
                        primary.SecondaryWorkSpId = pending.WorkspaceId;
                        db.DirectoryWorkspaces.Add(new DirectoryWorkspace
                        {
                            DirectoryId = standbyDirectory.DirectoryId,
                            Username = primary.Username,
                            RunningMode = primary.RunningMode,
                            BundleId = primary.BundleId,
                            State = pending.State?.Value ?? "PENDING",
                            WorkSpId = pending.WorkspaceId,
                            SecondaryWorkSpace = true,
                            Updatetime = DateTime.Now,
                            UnusedDays = 0,
                            ComputerName = "PENDING",
                            ComputeTypeName = "PENDING",
                            IpAddress = "PENDING",
                            Region = standbyDirectory.DirectoryRegion,
                            RegCode = standbyDirectory.DirectoryCode,
                            RegCodeAlias = standbyDirectory.ConnectionAlias,
                            Account = standbyDirectory.AccountId,
                            CreateDate = DateTime.Now,
                            Email = primary.Email,
                            GivenName = primary.GivenName,
                            Surname = primary.Surname,
                            ApProfileId = primary.ApProfileId
                        });
                        _loggingService.CreateLog("Create Standby", $"Standby {pending.WorkspaceId} requested for {primary.WorkSpId}", primary.WorkSpId, primary.Username,
                            "System", LoggingSeverity.Information, nameof(AmazonWorkspaceProvisioningService), nameof(CreateMMR));
                    }

                    // Saved once per batch, so batches already saved stay saved when a later batch
                    // throws.
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                // Logged per directory; the loop goes on with the next directory.
                _loggingService.CreateErrorLog($"Creating standby WorkSpaces for directory {directory.DirectoryId} failed: {e.Message}", nameof(AmazonWorkspaceProvisioningService), nameof(CreateMMR), LoggingSeverity.Error, e);
            }
        }
    }

    /// <summary>
    /// For profiles with TerminateOnGroupRemoval, terminates (through the lifecycle service, which
    /// keeps its own litigation hold and tag rules) each WorkSpace of the profile whose user is no
    /// longer a member of the group. An empty member list is not acted on: GetGroupMembers also
    /// returns one when the directory could not be read, and that must not terminate everything.
    /// </summary>
    public async Task TerminateAutoProvision()
    {
        List<AutoProvision> profiles;
        await using (var db = _contextFactory.CreateDbContext())
        {
            profiles = await db.AutoProvision.AsNoTracking()
                .Where(x => x.EnableProfile && x.TerminateOnGroupRemoval && x.GroupName != null && x.GroupName != "")
                .ToListAsync();
        }

        foreach (var profile in profiles)
        {
            try
            {
                // Read from profile.DirectoryId, as in AutoProvision, so both passes see the same
                // membership.
                var members = _activeDirectoryService.GetGroupMembers(profile.DirectoryId, profile.GroupName);
                if (members.Count == 0)
                {
                    _loggingService.CreateErrorLog($"Auto Provision termination skipped for group {profile.GroupName}: no members could be read", nameof(AmazonWorkspaceProvisioningService), nameof(TerminateAutoProvision), LoggingSeverity.Warning);
                    continue;
                }

                // Names are compared bare and ignoring case: member CORP\JDoe keeps any row whose
                // Username is jdoe or OTHER\jdoe.
                var memberNames = new HashSet<string>(members.Where(m => !string.IsNullOrEmpty(m.UserName))
                    .Select(m => m.UserName.Substring(m.UserName.LastIndexOf('\\') + 1)), StringComparer.OrdinalIgnoreCase);

                List<DirectoryWorkspace> workspaces;
                await using (var db = _contextFactory.CreateDbContext())
                {
                    // Standby rows carry the same ApProfileId, copied by CreateMMR, so the
                    // SecondaryWorkSpace condition keeps them out of this list; rows without a
                    // user name are left out too.
                    workspaces = await db.DirectoryWorkspaces.AsNoTracking()
                        .Where(x => x.ApProfileId == profile.Id && !x.SecondaryWorkSpace && x.Username != null)
                        .ToListAsync();
                }

                foreach (var workspace in workspaces.Where(w => !memberNames.Contains(w.Username.Substring(w.Username.LastIndexOf('\\') + 1))))
                {
                    // Each termination is requested and its result logged whatever it says; a
                    // failed one is not retried in this pass.
                    var result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.TerminateWorkspace(workspace.DirectoryWorkspaceId, "AutoProvision");
                    _loggingService.CreateLog("Auto Provision Terminate", $"{workspace.Username} left group {profile.GroupName}; terminate {workspace.WorkSpId}: {result}",
                        workspace.WorkSpId, workspace.Username, "System", LoggingSeverity.Info, nameof(AmazonWorkspaceProvisioningService), nameof(TerminateAutoProvision));
                }
            }
            catch (Exception e)
            {
                // An exception stops only the rest of this profile's terminations; the next
                // profile still runs.
                _loggingService.CreateErrorLog($"Auto Provision termination for group {profile.GroupName} failed: {e.Message}", nameof(AmazonWorkspaceProvisioningService), nameof(TerminateAutoProvision), LoggingSeverity.Error, e);
            }
        }
    }

    private static List<string> ProfileDirectories(AutoProvision profile)
    {
        // With UseMultipleDirectories only the enabled entries count, and the profile's
        // DirectoryId is the fallback when that gives none or when the flag is off. Example: d-1
        // enabled and d-2 disabled gives d-1; both disabled gives the profile's own directory.
        var directories = profile.UseMultipleDirectories
            ? (profile.Directories ?? new List<AutoProvisionDirectory>()).Where(d => d.Enabled).Select(d => d.DirectoryId).ToList()
            : new List<string>();
        // If the profile has no DirectoryId either, the list stays empty and
        // AutoProvisionWorkSpace returns Error Details missing for every member.
        if (directories.Count == 0 && !string.IsNullOrEmpty(profile.DirectoryId)) directories.Add(profile.DirectoryId);
        return directories;
    }
}
