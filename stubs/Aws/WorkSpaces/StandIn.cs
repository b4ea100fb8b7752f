// AWS stand-in for WorkSpaces: what a region holds (directories, workspaces, bundles, images, aliases, pools, sessions) and how each call reads or changes it.
using System.Text.RegularExpressions;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;

namespace AwsStandIn
{
    public partial class RegionState
    {
        public List<WorkspaceDirectory> WorkspaceDirectories { get; set; } = new();
        public List<Workspace> Workspaces { get; set; } = new();
        public List<WorkspaceBundle> WorkspaceBundles { get; set; } = new();
        public List<WorkspaceImage> WorkspaceImages { get; set; } = new();
        public List<WorkspaceConnectionStatus> WorkspaceConnectionStatuses { get; set; } = new();
        public List<ConnectionAlias> ConnectionAliases { get; set; } = new();
        public List<WorkspacesPool> WorkspacesPools { get; set; } = new();
        public List<WorkspacesPoolSession> WorkspacesPoolSessions { get; set; } = new();
    }
}

namespace Amazon.WorkSpaces
{
    using AwsStandIn;

    /// <summary>
    /// The WorkSpaces rules. Reads return copies; changes that AWS finishes later (REBOOTING → AVAILABLE,
    /// STOPPING → STOPPED, TERMINATING → gone …) finish after AWS_STANDIN_TRANSITION_SECONDS.
    /// Batch calls report unknown ids and wrong states in FailedRequests, as AWS does; single-item
    /// calls throw ResourceNotFoundException / InvalidResourceStateException.
    /// </summary>
    internal static class StandIn
    {
        private const int PageSize = 25;
        private static readonly Regex WorkspaceIdPattern = new("^ws-[0-9a-z]{8,63}$");

        private static Exception BadToken(string message) => StandInErrors.Make<InvalidParameterValuesException>(message, "InvalidParameterValuesException");

        private static ResourceNotFoundException NotFound(string what, string id)
        {
            var e = StandInErrors.Make<ResourceNotFoundException>($"The specified {what} could not be found: {id}", "ResourceNotFoundException");
            e.ResourceId = id;
            return e;
        }

        private static void CheckLimit(int? limit, int max, string name)
        {
            if (limit.HasValue && (limit.Value < 1 || limit.Value > max))
                throw StandInErrors.Make<ValidationException>($"1 validation error detected: Value '{limit}' at '{name}' failed to satisfy constraint: Member must have value between 1 and {max}", "ValidationException");
        }

        private static void CheckCount<T>(ICollection<T> items, int max, string name)
        {
            if (items != null && items.Count > max)
                throw StandInErrors.Make<ValidationException>($"1 validation error detected: Value at '{name}' failed to satisfy constraint: Member must have length less than or equal to {max}", "ValidationException");
        }

        private static bool Any<T>(ICollection<T> items) => items != null && items.Count > 0;

        private static List<Tag> TagsFor(RegionState r, string id) =>
            r.Tags.TryGetValue(id, out var list) ? list.Select(t => new Tag { Key = t.Key, Value = t.Value }).ToList() : new List<Tag>();

        private static void AddTags(RegionState r, string id, IEnumerable<Tag> tags)
        {
            if (tags != null) r.SetTags(id, tags.Select(t => new StandInTag { Key = t.Key, Value = t.Value }));
        }

        internal static bool ResourceExists(RegionState r, string id) =>
            r.Workspaces.Any(w => w.WorkspaceId == id) || r.WorkspaceDirectories.Any(d => d.DirectoryId == id) ||
            r.WorkspaceBundles.Any(b => b.BundleId == id) || r.WorkspaceImages.Any(i => i.ImageId == id) ||
            r.ConnectionAliases.Any(a => a.AliasId == id) || r.WorkspacesPools.Any(p => p.PoolId == id);

        // ---- workspaces -------------------------------------------------------------------------

        public static DescribeWorkspacesResponse DescribeWorkspaces(RegionState r, DescribeWorkspacesRequest q)
        {
            CheckLimit(q.Limit, 25, "limit");
            CheckCount(q.WorkspaceIds, 25, "workspaceIds");
            IEnumerable<Workspace> items = r.Workspaces;
            if (Any(q.WorkspaceIds))
            {
                if (!string.IsNullOrEmpty(q.DirectoryId) || !string.IsNullOrEmpty(q.UserName) || !string.IsNullOrEmpty(q.BundleId))
                    throw StandInErrors.Make<InvalidParameterValuesException>("WorkspaceIds cannot be combined with DirectoryId, UserName or BundleId.", "InvalidParameterValuesException");
                foreach (var id in q.WorkspaceIds)
                    if (id == null || !WorkspaceIdPattern.IsMatch(id))
                        throw StandInErrors.Make<InvalidParameterValuesException>($"The WorkSpace ID {id} is invalid.", "InvalidParameterValuesException");
                var wanted = new HashSet<string>(q.WorkspaceIds);
                items = items.Where(w => wanted.Contains(w.WorkspaceId));
            }
            if (!string.IsNullOrEmpty(q.UserName) && string.IsNullOrEmpty(q.DirectoryId))
                throw StandInErrors.Make<InvalidParameterValuesException>("UserName requires DirectoryId.", "InvalidParameterValuesException");
            if (!string.IsNullOrEmpty(q.DirectoryId)) items = items.Where(w => w.DirectoryId == q.DirectoryId);
            if (!string.IsNullOrEmpty(q.UserName)) items = items.Where(w => string.Equals(w.UserName, q.UserName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(q.BundleId)) items = items.Where(w => w.BundleId == q.BundleId);
            var page = Paging.Page(items.ToList(), q.NextToken, q.Limit, PageSize, out var next, BadToken);
            return new DescribeWorkspacesResponse { Workspaces = StandInState.CloneAll(page), NextToken = next };
        }

        public static CreateWorkspacesResponse CreateWorkspaces(AmazonWorkSpacesClient c, RegionState r, CreateWorkspacesRequest q)
        {
            if (!Any(q.Workspaces))
                throw StandInErrors.Make<ValidationException>("1 validation error detected: Value at 'workspaces' failed to satisfy constraint: Member must have length greater than or equal to 1", "ValidationException");
            CheckCount(q.Workspaces, 25, "workspaces");
            var response = new CreateWorkspacesResponse { FailedRequests = new List<FailedCreateWorkspaceRequest>(), PendingRequests = new List<Workspace>() };
            foreach (var wr in q.Workspaces)
            {
                string code = null, message = null;
                var directory = r.WorkspaceDirectories.FirstOrDefault(d => d.DirectoryId == wr.DirectoryId);
                var bundle = r.WorkspaceBundles.FirstOrDefault(b => b.BundleId == wr.BundleId);
                if (string.IsNullOrEmpty(wr.UserName))
                    (code, message) = ("InvalidParameterValuesException", "The user name is required.");
                else if (directory == null)
                    (code, message) = ("ResourceNotFound.Directory", $"The specified directory {wr.DirectoryId} could not be found in the specified region.");
                else if (directory.State != null && directory.State != WorkspaceDirectoryState.REGISTERED)
                    (code, message) = ("ResourceInvalidState.Directory", $"The directory {wr.DirectoryId} is not registered with WorkSpaces.");
                else if (bundle == null)
                    (code, message) = ("ResourceNotFound.Bundle", $"The specified bundle {wr.BundleId} could not be found.");
                else if (r.Workspaces.Any(w => w.DirectoryId == wr.DirectoryId && string.Equals(w.UserName, wr.UserName, StringComparison.OrdinalIgnoreCase)))
                    (code, message) = ("ResourceExists.Workspace", $"The user {wr.UserName} already has a WorkSpace in directory {wr.DirectoryId}.");
                if (code != null)
                {
                    response.FailedRequests.Add(new FailedCreateWorkspaceRequest { ErrorCode = code, ErrorMessage = message, WorkspaceRequest = StandInState.Clone(wr) });
                    continue;
                }

                var props = StandInState.Clone(wr.WorkspaceProperties) ?? new WorkspaceProperties();
                props.RunningMode ??= RunningMode.ALWAYS_ON;
                if (props.RunningMode == RunningMode.AUTO_STOP) props.RunningModeAutoStopTimeoutInMinutes ??= 60;
                props.ComputeTypeName ??= bundle.ComputeType?.Name;
                props.RootVolumeSizeGib ??= int.TryParse(bundle.RootStorage?.Capacity, out var root) ? root : 80;
                props.UserVolumeSizeGib ??= int.TryParse(bundle.UserStorage?.Capacity, out var user) ? user : 50;
                if (props.Protocols == null || props.Protocols.Count == 0) props.Protocols = new List<string> { "PCOIP" };
                var ws = new Workspace
                {
                    WorkspaceId = StandInState.NewId("ws-"),
                    DirectoryId = wr.DirectoryId,
                    UserName = wr.UserName,
                    BundleId = wr.BundleId,
                    WorkspaceName = wr.WorkspaceName,
                    State = WorkspaceState.PENDING,
                    SubnetId = directory.SubnetIds?.FirstOrDefault(),
                    RootVolumeEncryptionEnabled = wr.RootVolumeEncryptionEnabled ?? false,
                    UserVolumeEncryptionEnabled = wr.UserVolumeEncryptionEnabled ?? false,
                    VolumeEncryptionKey = wr.VolumeEncryptionKey,
                    WorkspaceProperties = props,
                    RelatedWorkspaces = new List<RelatedWorkspaceProperties>(),
                };
                r.Workspaces.Add(ws);
                AddTags(r, ws.WorkspaceId, wr.Tags);
                var count = r.Workspaces.Count;
                r.Later(ws.WorkspaceId, () =>
                {
                    ws.State = WorkspaceState.AVAILABLE;
                    ws.ComputerName = "WSAMZN-" + ws.WorkspaceId.Substring(3, 8).ToUpperInvariant();
                    ws.IpAddress = $"10.0.{count / 250 % 250}.{count % 250 + 4}";
                });
                response.PendingRequests.Add(StandInState.Clone(ws));
            }
            return response;
        }

        /// <summary>Applies one state change to each id; unknown ids and wrong states go to FailedRequests.</summary>
        public static List<FailedWorkspaceChangeRequest> Change(RegionState r, IEnumerable<string> ids, Func<RegionState, Workspace, string> change)
        {
            var list = ids?.ToList() ?? new List<string>();
            if (list.Count == 0)
                throw StandInErrors.Make<ValidationException>("1 validation error detected: the list of requests must have length greater than or equal to 1", "ValidationException");
            CheckCount(list, 25, "requests");
            var failed = new List<FailedWorkspaceChangeRequest>();
            foreach (var id in list)
            {
                var ws = r.Workspaces.FirstOrDefault(w => w.WorkspaceId == id);
                if (ws == null)
                {
                    failed.Add(new FailedWorkspaceChangeRequest { WorkspaceId = id, ErrorCode = "ResourceNotFound.Workspace", ErrorMessage = $"The WorkSpace {id} could not be found." });
                    continue;
                }
                var error = change(r, ws);
                if (error != null)
                    failed.Add(new FailedWorkspaceChangeRequest { WorkspaceId = id, ErrorCode = "ResourceInvalidState.Workspace", ErrorMessage = error });
            }
            return failed;
        }

        private static string WrongState(Workspace ws, string action) =>
            $"The WorkSpace {ws.WorkspaceId} cannot be {action} while it is in state {ws.State?.Value}.";

        private static bool In(Workspace ws, params WorkspaceState[] states) => states.Any(s => s == ws.State);

        public static string Reboot(RegionState r, Workspace ws)
        {
            if (!In(ws, WorkspaceState.AVAILABLE, WorkspaceState.IMPAIRED, WorkspaceState.UNHEALTHY, WorkspaceState.REBOOTING))
                return WrongState(ws, "rebooted");
            ws.State = WorkspaceState.REBOOTING;
            r.Later(ws.WorkspaceId, () => ws.State = WorkspaceState.AVAILABLE);
            return null;
        }

        public static string Rebuild(RegionState r, Workspace ws)
        {
            if (!In(ws, WorkspaceState.AVAILABLE, WorkspaceState.ERROR, WorkspaceState.UNHEALTHY, WorkspaceState.STOPPED, WorkspaceState.REBOOTING))
                return WrongState(ws, "rebuilt");
            ws.State = WorkspaceState.REBUILDING;
            r.Later(ws.WorkspaceId, () => ws.State = WorkspaceState.AVAILABLE);
            return null;
        }

        private static bool StopsByItself(Workspace ws) =>
            ws.WorkspaceProperties?.RunningMode == RunningMode.AUTO_STOP || ws.WorkspaceProperties?.RunningMode == RunningMode.MANUAL;

        public static string Start(RegionState r, Workspace ws)
        {
            if (!In(ws, WorkspaceState.STOPPED) || !StopsByItself(ws))
                return WrongState(ws, "started");
            ws.State = WorkspaceState.STARTING;
            r.Later(ws.WorkspaceId, () => ws.State = WorkspaceState.AVAILABLE);
            return null;
        }

        public static string Stop(RegionState r, Workspace ws)
        {
            if (!In(ws, WorkspaceState.AVAILABLE, WorkspaceState.IMPAIRED, WorkspaceState.UNHEALTHY, WorkspaceState.ERROR) || !StopsByItself(ws))
                return WrongState(ws, "stopped");
            ws.State = WorkspaceState.STOPPING;
            r.Later(ws.WorkspaceId, () => ws.State = WorkspaceState.STOPPED);
            var status = r.WorkspaceConnectionStatuses.FirstOrDefault(s => s.WorkspaceId == ws.WorkspaceId);
            if (status != null) status.ConnectionState = ConnectionState.DISCONNECTED;
            return null;
        }

        public static string Terminate(RegionState r, Workspace ws)
        {
            // A workspace that is already TERMINATING or TERMINATED counts as a success and gets
            // no second removal. When the delay passes, the workspace is dropped from the region
            // together with its connection status and tags. It therefore never shows TERMINATED, a
            // state AWS reports briefly before the WorkSpace disappears.
            if (ws.State == WorkspaceState.TERMINATING || ws.State == WorkspaceState.TERMINATED) return null;
            ws.State = WorkspaceState.TERMINATING;
            r.Later(ws.WorkspaceId, () =>
            {
                r.Workspaces.Remove(ws);
                r.WorkspaceConnectionStatuses.RemoveAll(s => s.WorkspaceId == ws.WorkspaceId);
                r.Tags.Remove(ws.WorkspaceId);
            });
            return null;
        }

        private static Workspace FindWorkspace(RegionState r, string id) =>
            r.Workspaces.FirstOrDefault(w => w.WorkspaceId == id) ?? throw NotFound("WorkSpace", id);

        public static RestoreWorkspaceResponse RestoreWorkspace(RegionState r, RestoreWorkspaceRequest q)
        {
            var ws = FindWorkspace(r, q.WorkspaceId);
            if (!In(ws, WorkspaceState.AVAILABLE, WorkspaceState.ERROR, WorkspaceState.UNHEALTHY, WorkspaceState.STOPPED))
                throw StandInErrors.Make<InvalidResourceStateException>(WrongState(ws, "restored"), "InvalidResourceStateException");
            ws.State = WorkspaceState.RESTORING;
            r.Later(ws.WorkspaceId, () => ws.State = WorkspaceState.AVAILABLE);
            return new RestoreWorkspaceResponse();
        }

        public static MigrateWorkspaceResponse MigrateWorkspace(AmazonWorkSpacesClient c, RegionState r, MigrateWorkspaceRequest q)
        {
            var source = FindWorkspace(r, q.SourceWorkspaceId);
            var bundle = r.WorkspaceBundles.FirstOrDefault(b => b.BundleId == q.BundleId) ?? throw NotFound("bundle", q.BundleId);
            if (!In(source, WorkspaceState.AVAILABLE, WorkspaceState.STOPPED))
                throw StandInErrors.Make<InvalidResourceStateException>(WrongState(source, "migrated"), "InvalidResourceStateException");
            var target = StandInState.Clone(source);
            target.WorkspaceId = StandInState.NewId("ws-");
            target.BundleId = bundle.BundleId;
            target.State = WorkspaceState.PENDING;
            target.ComputerName = null;
            target.IpAddress = null;
            if (target.WorkspaceProperties != null && bundle.ComputeType?.Name != null)
                target.WorkspaceProperties.ComputeTypeName = bundle.ComputeType.Name;
            r.Workspaces.Add(target);
            AddTags(r, target.WorkspaceId, TagsFor(r, source.WorkspaceId));
            var name = "WSAMZN-" + target.WorkspaceId.Substring(3, 8).ToUpperInvariant();
            var ip = source.IpAddress;
            r.Later(target.WorkspaceId, () =>
            {
                target.State = WorkspaceState.AVAILABLE;
                target.ComputerName = name;
                target.IpAddress = ip;
            });
            Terminate(r, source);
            return new MigrateWorkspaceResponse { SourceWorkspaceId = source.WorkspaceId, TargetWorkspaceId = target.WorkspaceId };
        }

        public static ModifyWorkspacePropertiesResponse ModifyWorkspaceProperties(RegionState r, ModifyWorkspacePropertiesRequest q)
        {
            var ws = FindWorkspace(r, q.WorkspaceId);
            if (q.WorkspaceProperties == null)
                throw StandInErrors.Make<InvalidParameterValuesException>("WorkspaceProperties is required.", "InvalidParameterValuesException");
            if (!In(ws, WorkspaceState.AVAILABLE, WorkspaceState.STOPPED))
                throw StandInErrors.Make<InvalidResourceStateException>(WrongState(ws, "modified"), "InvalidResourceStateException");
            var p = ws.WorkspaceProperties ??= new WorkspaceProperties();
            var n = q.WorkspaceProperties;
            if (n.RootVolumeSizeGib.HasValue && p.RootVolumeSizeGib.HasValue && n.RootVolumeSizeGib < p.RootVolumeSizeGib ||
                n.UserVolumeSizeGib.HasValue && p.UserVolumeSizeGib.HasValue && n.UserVolumeSizeGib < p.UserVolumeSizeGib)
                throw StandInErrors.Make<InvalidParameterValuesException>("Volumes can only be increased in size.", "InvalidParameterValuesException");
            var slow = n.ComputeTypeName != null && n.ComputeTypeName != p.ComputeTypeName ||
                       n.RootVolumeSizeGib.HasValue && n.RootVolumeSizeGib != p.RootVolumeSizeGib ||
                       n.UserVolumeSizeGib.HasValue && n.UserVolumeSizeGib != p.UserVolumeSizeGib;
            if (n.RunningMode != null) p.RunningMode = n.RunningMode;
            if (n.RunningModeAutoStopTimeoutInMinutes.HasValue) p.RunningModeAutoStopTimeoutInMinutes = n.RunningModeAutoStopTimeoutInMinutes;
            if (p.RunningMode == RunningMode.AUTO_STOP) p.RunningModeAutoStopTimeoutInMinutes ??= 60;
            if (n.ComputeTypeName != null) p.ComputeTypeName = n.ComputeTypeName;
            if (n.RootVolumeSizeGib.HasValue) p.RootVolumeSizeGib = n.RootVolumeSizeGib;
            if (n.UserVolumeSizeGib.HasValue) p.UserVolumeSizeGib = n.UserVolumeSizeGib;
            if (n.Protocols != null && n.Protocols.Count > 0) p.Protocols = n.Protocols.ToList();
            if (n.NestedVirtualizationEnabled.HasValue) p.NestedVirtualizationEnabled = n.NestedVirtualizationEnabled;
            if (n.OperatingSystemName != null) p.OperatingSystemName = n.OperatingSystemName;
            if (slow)
            {
                var back = ws.State;
                ws.State = WorkspaceState.UPDATING;
                r.Later(ws.WorkspaceId, () => ws.State = back);
            }
            return new ModifyWorkspacePropertiesResponse();
        }

        public static DescribeWorkspacesConnectionStatusResponse DescribeWorkspacesConnectionStatus(RegionState r, DescribeWorkspacesConnectionStatusRequest q)
        {
            CheckCount(q.WorkspaceIds, 25, "workspaceIds");
            IEnumerable<Workspace> items = r.Workspaces;
            if (Any(q.WorkspaceIds))
            {
                var wanted = new HashSet<string>(q.WorkspaceIds);
                items = items.Where(w => wanted.Contains(w.WorkspaceId));
            }
            var statuses = items.Select(w =>
                r.WorkspaceConnectionStatuses.FirstOrDefault(s => s.WorkspaceId == w.WorkspaceId) is { } s
                    ? StandInState.Clone(s)
                    : new WorkspaceConnectionStatus { WorkspaceId = w.WorkspaceId, ConnectionState = ConnectionState.UNKNOWN, ConnectionStateCheckTimestamp = DateTime.UtcNow }).ToList();
            var page = Paging.Page(statuses, q.NextToken, null, PageSize, out var next, BadToken);
            return new DescribeWorkspacesConnectionStatusResponse { WorkspacesConnectionStatus = page, NextToken = next };
        }

        // ---- directories ------------------------------------------------------------------------

        public static DescribeWorkspaceDirectoriesResponse DescribeWorkspaceDirectories(RegionState r, DescribeWorkspaceDirectoriesRequest q)
        {
            CheckLimit(q.Limit, 25, "limit");
            CheckCount(q.DirectoryIds, 25, "directoryIds");
            IEnumerable<WorkspaceDirectory> items = r.WorkspaceDirectories;
            if (Any(q.DirectoryIds))
            {
                var wanted = new HashSet<string>(q.DirectoryIds);
                items = items.Where(d => wanted.Contains(d.DirectoryId));
            }
            var page = Paging.Page(items.ToList(), q.NextToken, q.Limit, PageSize, out var next, BadToken);
            return new DescribeWorkspaceDirectoriesResponse { Directories = StandInState.CloneAll(page), NextToken = next };
        }

        public static ModifyStreamingPropertiesResponse ModifyStreamingProperties(RegionState r, ModifyStreamingPropertiesRequest q)
        {
            var directory = r.WorkspaceDirectories.FirstOrDefault(d => d.DirectoryId == q.ResourceId) ?? throw NotFound("directory", q.ResourceId);
            // Only GlobalAccelerator is copied from the request. The other StreamingProperties
            // settings, such as user settings, storage connectors and the preferred protocol, are
            // accepted and ignored, whereas AWS applies them to the directory.
            if (q.StreamingProperties != null)
            {
                directory.StreamingProperties ??= new StreamingProperties();
                if (q.StreamingProperties.GlobalAccelerator != null)
                    directory.StreamingProperties.GlobalAccelerator = StandInState.Clone(q.StreamingProperties.GlobalAccelerator);
            }
            return new ModifyStreamingPropertiesResponse();
        }

        public static DescribeConnectionAliasesResponse DescribeConnectionAliases(RegionState r, DescribeConnectionAliasesRequest q)
        {
            CheckLimit(q.Limit, 25, "limit");
            CheckCount(q.AliasIds, 25, "aliasIds");
            IEnumerable<ConnectionAlias> items = r.ConnectionAliases;
            if (Any(q.AliasIds))
            {
                var wanted = new HashSet<string>(q.AliasIds);
                items = items.Where(a => wanted.Contains(a.AliasId));
            }
            if (!string.IsNullOrEmpty(q.ResourceId))
                items = items.Where(a => a.Associations != null && a.Associations.Any(x => x.ResourceId == q.ResourceId));
            var page = Paging.Page(items.ToList(), q.NextToken, q.Limit, PageSize, out var next, BadToken);
            return new DescribeConnectionAliasesResponse { ConnectionAliases = StandInState.CloneAll(page), NextToken = next };
        }

        // ---- bundles and images -----------------------------------------------------------------

        public static DescribeWorkspaceBundlesResponse DescribeWorkspaceBundles(AmazonWorkSpacesClient c, RegionState r, DescribeWorkspaceBundlesRequest q)
        {
            CheckCount(q.BundleIds, 25, "bundleIds");
            IEnumerable<WorkspaceBundle> items = r.WorkspaceBundles;
            if (Any(q.BundleIds))
            {
                if (!string.IsNullOrEmpty(q.Owner))
                    throw StandInErrors.Make<InvalidParameterValuesException>("BundleIds and Owner cannot be combined.", "InvalidParameterValuesException");
                var wanted = new HashSet<string>(q.BundleIds);
                items = items.Where(b => wanted.Contains(b.BundleId));
            }
            else if (string.IsNullOrEmpty(q.Owner))
                items = items.Where(b => b.Owner != "AMAZON");
            else
                items = items.Where(b => string.Equals(b.Owner ?? c.AccountId, q.Owner, StringComparison.OrdinalIgnoreCase));
            var page = Paging.Page(items.ToList(), q.NextToken, null, PageSize, out var next, BadToken);
            return new DescribeWorkspaceBundlesResponse { Bundles = StandInState.CloneAll(page), NextToken = next };
        }

        public static CreateWorkspaceBundleResponse CreateWorkspaceBundle(AmazonWorkSpacesClient c, RegionState r, CreateWorkspaceBundleRequest q)
        {
            if (string.IsNullOrEmpty(q.BundleName) || string.IsNullOrEmpty(q.BundleDescription) || q.ComputeType?.Name == null || q.UserStorage == null)
                throw StandInErrors.Make<InvalidParameterValuesException>("BundleName, BundleDescription, ComputeType and UserStorage are required.", "InvalidParameterValuesException");
            if (r.WorkspaceImages.All(i => i.ImageId != q.ImageId)) throw NotFound("image", q.ImageId);
            if (r.WorkspaceBundles.Any(b => b.Owner != "AMAZON" && b.Name == q.BundleName))
                throw StandInErrors.Make<ResourceAlreadyExistsException>($"A bundle named {q.BundleName} already exists.", "ResourceAlreadyExistsException");
            var bundle = new WorkspaceBundle
            {
                BundleId = StandInState.NewId("wsb-"),
                Name = q.BundleName,
                Description = q.BundleDescription,
                ImageId = q.ImageId,
                ComputeType = StandInState.Clone(q.ComputeType),
                RootStorage = StandInState.Clone(q.RootStorage) ?? new RootStorage { Capacity = "80" },
                UserStorage = StandInState.Clone(q.UserStorage),
                Owner = c.AccountId,
                State = WorkspaceBundleState.AVAILABLE,
                BundleType = BundleType.REGULAR,
                CreationTime = DateTime.UtcNow,
                LastUpdatedTime = DateTime.UtcNow,
            };
            r.WorkspaceBundles.Add(bundle);
            AddTags(r, bundle.BundleId, q.Tags);
            return new CreateWorkspaceBundleResponse { WorkspaceBundle = StandInState.Clone(bundle) };
        }

        public static UpdateWorkspaceBundleResponse UpdateWorkspaceBundle(AmazonWorkSpacesClient c, RegionState r, UpdateWorkspaceBundleRequest q)
        {
            var bundle = r.WorkspaceBundles.FirstOrDefault(b => b.BundleId == q.BundleId && b.Owner != "AMAZON") ?? throw NotFound("bundle", q.BundleId);
            if (!string.IsNullOrEmpty(q.ImageId))
            {
                if (r.WorkspaceImages.All(i => i.ImageId != q.ImageId)) throw NotFound("image", q.ImageId);
                bundle.ImageId = q.ImageId;
            }
            bundle.LastUpdatedTime = DateTime.UtcNow;
            return new UpdateWorkspaceBundleResponse();
        }

        public static DescribeWorkspaceImagesResponse DescribeWorkspaceImages(RegionState r, DescribeWorkspaceImagesRequest q)
        {
            CheckLimit(q.MaxResults, 25, "maxResults");
            CheckCount(q.ImageIds, 25, "imageIds");
            IEnumerable<WorkspaceImage> items = r.WorkspaceImages;
            if (Any(q.ImageIds))
            {
                var wanted = new HashSet<string>(q.ImageIds);
                items = items.Where(i => wanted.Contains(i.ImageId));
            }
            var page = Paging.Page(items.ToList(), q.NextToken, q.MaxResults, PageSize, out var next, BadToken);
            return new DescribeWorkspaceImagesResponse { Images = StandInState.CloneAll(page), NextToken = next };
        }

        private static WorkspaceImage NewImage(AmazonWorkSpacesClient c, RegionState r, string name, string description, Amazon.WorkSpaces.Model.OperatingSystem os, WorkspaceImageRequiredTenancy tenancy)
        {
            if (string.IsNullOrEmpty(name))
                throw StandInErrors.Make<InvalidParameterValuesException>("Name is required.", "InvalidParameterValuesException");
            if (r.WorkspaceImages.Any(i => i.Name == name))
                throw StandInErrors.Make<ResourceAlreadyExistsException>($"An image named {name} already exists.", "ResourceAlreadyExistsException");
            var image = new WorkspaceImage
            {
                ImageId = StandInState.NewId("wsi-"),
                Name = name,
                Description = description,
                OperatingSystem = StandInState.Clone(os),
                RequiredTenancy = tenancy ?? WorkspaceImageRequiredTenancy.DEFAULT,
                State = WorkspaceImageState.PENDING,
                Created = DateTime.UtcNow,
                OwnerAccountId = c.AccountId,
                Updates = new UpdateResult { UpdateAvailable = false },
            };
            r.WorkspaceImages.Add(image);
            r.Later(image.ImageId, () => image.State = WorkspaceImageState.AVAILABLE);
            return image;
        }

        public static CopyWorkspaceImageResponse CopyWorkspaceImage(AmazonWorkSpacesClient c, RegionState r, CopyWorkspaceImageRequest q)
        {
            var from = string.IsNullOrEmpty(q.SourceRegion) ? r : StandInState.Region(c.AccountId, q.SourceRegion);
            var source = from.WorkspaceImages.FirstOrDefault(i => i.ImageId == q.SourceImageId) ?? throw NotFound("image", q.SourceImageId);
            if (source.State != WorkspaceImageState.AVAILABLE)
                throw StandInErrors.Make<InvalidResourceStateException>($"The image {source.ImageId} is not AVAILABLE.", "InvalidResourceStateException");
            var image = NewImage(c, r, q.Name, q.Description, source.OperatingSystem, source.RequiredTenancy);
            AddTags(r, image.ImageId, q.Tags);
            return new CopyWorkspaceImageResponse { ImageId = image.ImageId };
        }

        public static CreateWorkspaceImageResponse CreateWorkspaceImage(AmazonWorkSpacesClient c, RegionState r, CreateWorkspaceImageRequest q)
        {
            var ws = FindWorkspace(r, q.WorkspaceId);
            if (ws.State != WorkspaceState.AVAILABLE)
                throw StandInErrors.Make<InvalidResourceStateException>(WrongState(ws, "imaged"), "InvalidResourceStateException");
            var bundleImage = r.WorkspaceImages.FirstOrDefault(i => i.ImageId == r.WorkspaceBundles.FirstOrDefault(b => b.BundleId == ws.BundleId)?.ImageId);
            // The operating system is taken from the image behind the workspace's bundle. If that
            // bundle or image is not in this region, Windows is assumed, whereas AWS images the
            // WorkSpace itself.
            var os = bundleImage?.OperatingSystem ?? new Amazon.WorkSpaces.Model.OperatingSystem { Type = OperatingSystemType.WINDOWS };
            var image = NewImage(c, r, q.Name, q.Description, os, WorkspaceImageRequiredTenancy.DEFAULT);
            AddTags(r, image.ImageId, q.Tags);
            return new CreateWorkspaceImageResponse
            {
                ImageId = image.ImageId,
                Name = image.Name,
                Description = image.Description,
                OperatingSystem = StandInState.Clone(image.OperatingSystem),
                State = image.State,
                RequiredTenancy = image.RequiredTenancy,
                Created = image.Created,
                OwnerAccountId = image.OwnerAccountId,
            };
        }

        public static CreateUpdatedWorkspaceImageResponse CreateUpdatedWorkspaceImage(AmazonWorkSpacesClient c, RegionState r, CreateUpdatedWorkspaceImageRequest q)
        {
            var source = r.WorkspaceImages.FirstOrDefault(i => i.ImageId == q.SourceImageId) ?? throw NotFound("image", q.SourceImageId);
            if (source.State != WorkspaceImageState.AVAILABLE)
                throw StandInErrors.Make<InvalidResourceStateException>($"The image {source.ImageId} is not AVAILABLE.", "InvalidResourceStateException");
            if (source.Updates?.UpdateAvailable != true)
                throw StandInErrors.Make<InvalidParameterValuesException>($"The image {source.ImageId} has no updates available.", "OperationNotSupportedException");
            // A missing name becomes the source image's name plus "-updated", and a missing
            // description becomes the source's description. AWS instead requires both Name and
            // Description on this request.
            var image = NewImage(c, r, q.Name ?? source.Name + "-updated", q.Description ?? source.Description, source.OperatingSystem, source.RequiredTenancy);
            AddTags(r, image.ImageId, q.Tags);
            return new CreateUpdatedWorkspaceImageResponse { ImageId = image.ImageId };
        }

        // ---- pools ------------------------------------------------------------------------------

        public static DescribeWorkspacesPoolsResponse DescribeWorkspacesPools(RegionState r, DescribeWorkspacesPoolsRequest q)
        {
            CheckLimit(q.Limit, 25, "limit");
            IEnumerable<WorkspacesPool> items = r.WorkspacesPools;
            if (Any(q.PoolIds))
            {
                var wanted = new HashSet<string>(q.PoolIds);
                items = items.Where(p => wanted.Contains(p.PoolId));
            }
            var page = Paging.Page(items.ToList(), q.NextToken, q.Limit, PageSize, out var next, BadToken);
            return new DescribeWorkspacesPoolsResponse { WorkspacesPools = StandInState.CloneAll(page), NextToken = next };
        }

        public static DescribeWorkspacesPoolSessionsResponse DescribeWorkspacesPoolSessions(RegionState r, DescribeWorkspacesPoolSessionsRequest q)
        {
            CheckLimit(q.Limit, 50, "limit");
            if (r.WorkspacesPools.All(p => p.PoolId != q.PoolId)) throw NotFound("pool", q.PoolId);
            IEnumerable<WorkspacesPoolSession> items = r.WorkspacesPoolSessions.Where(s => s.PoolId == q.PoolId);
            if (!string.IsNullOrEmpty(q.UserId)) items = items.Where(s => s.UserId == q.UserId);
            var page = Paging.Page(items.ToList(), q.NextToken, q.Limit, 50, out var next, BadToken);
            return new DescribeWorkspacesPoolSessionsResponse { Sessions = StandInState.CloneAll(page), NextToken = next };
        }

        // ---- tags -------------------------------------------------------------------------------

        public static CreateTagsResponse CreateTags(RegionState r, CreateTagsRequest q)
        {
            if (!ResourceExists(r, q.ResourceId)) throw NotFound("resource", q.ResourceId);
            var merged = TagsFor(r, q.ResourceId).Select(t => t.Key).Union(q.Tags?.Select(t => t.Key) ?? Enumerable.Empty<string>()).Count();
            if (merged > 50)
                throw StandInErrors.Make<AmazonWorkSpacesException>("A resource can have at most 50 tags.", "ResourceLimitExceededException");
            AddTags(r, q.ResourceId, q.Tags);
            return new CreateTagsResponse();
        }

        public static DeleteTagsResponse DeleteTags(RegionState r, DeleteTagsRequest q)
        {
            if (!ResourceExists(r, q.ResourceId)) throw NotFound("resource", q.ResourceId);
            r.RemoveTags(q.ResourceId, q.TagKeys ?? new List<string>());
            return new DeleteTagsResponse();
        }

        public static DescribeTagsResponse DescribeTags(RegionState r, DescribeTagsRequest q)
        {
            if (!ResourceExists(r, q.ResourceId)) throw NotFound("resource", q.ResourceId);
            return new DescribeTagsResponse { TagList = TagsFor(r, q.ResourceId) };
        }
    }
}
