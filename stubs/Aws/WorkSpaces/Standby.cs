// Replacement for AWSSDK.WorkSpaces (not served here): CreateStandbyWorkspaces (multi-region resilience), its
// request, response and model types, and its rule on the AWS stand-in: called in the primary's region, it makes
// the standby WorkSpace in the standby directory's region of the same account and links the two.
using Amazon.Runtime;
using Amazon.WorkSpaces.Model;
using AwsStandIn;

namespace Amazon.WorkSpaces
{
    public partial interface IAmazonWorkSpaces
    {
        Task<CreateStandbyWorkspacesResponse> CreateStandbyWorkspacesAsync(CreateStandbyWorkspacesRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonWorkSpacesClient
    {
        public Task<CreateStandbyWorkspacesResponse> CreateStandbyWorkspacesAsync(CreateStandbyWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandbyStandIn.CreateStandbyWorkspaces(this, r, request), cancellationToken);
    }

    internal static class StandbyStandIn
    {
        public static CreateStandbyWorkspacesResponse CreateStandbyWorkspaces(AmazonWorkSpacesClient c, RegionState r, CreateStandbyWorkspacesRequest q)
        {
            if (q.StandbyWorkspaces == null || q.StandbyWorkspaces.Count == 0)
                throw StandInErrors.Make<InvalidParameterValuesException>("1 validation error detected: Value at 'standbyWorkspaces' failed to satisfy constraint: Member must have length greater than or equal to 1", "InvalidParameterValuesException");

            var response = new CreateStandbyWorkspacesResponse
            {
                FailedStandbyRequests = new List<FailedCreateStandbyWorkspacesRequest>(),
                PendingStandbyRequests = new List<PendingCreateStandbyWorkspacesRequest>()
            };
            var account = StandInState.Account(c.AccountId);
            foreach (var sw in q.StandbyWorkspaces)
            {
                string code = null, message = null;
                var primary = r.Workspaces.FirstOrDefault(w => w.WorkspaceId == sw.PrimaryWorkspaceId);
                var standbyRegion = account.Regions.FirstOrDefault(kv => kv.Value.WorkspaceDirectories.Any(d => d.DirectoryId == sw.DirectoryId));
                if (primary == null)
                    (code, message) = ("ResourceNotFound.Workspace", $"The primary WorkSpace {sw.PrimaryWorkspaceId} could not be found.");
                else if (standbyRegion.Value == null)
                    (code, message) = ("ResourceNotFound.Directory", $"The specified directory {sw.DirectoryId} could not be found.");
                else if (string.Equals(standbyRegion.Key, c.RegionName, StringComparison.OrdinalIgnoreCase))
                    (code, message) = ("InvalidParameterValuesException", "The standby directory must be in a different Region from the primary WorkSpace.");
                else if (primary.RelatedWorkspaces != null && primary.RelatedWorkspaces.Any(x => x.Type == StandbyWorkspaceRelationshipType.STANDBY))
                    (code, message) = ("ResourceExists.Workspace", $"The WorkSpace {primary.WorkspaceId} already has a standby WorkSpace.");
                else if (standbyRegion.Value.Workspaces.Any(w => w.DirectoryId == sw.DirectoryId && string.Equals(w.UserName, primary.UserName, StringComparison.OrdinalIgnoreCase)))
                    (code, message) = ("ResourceExists.Workspace", $"The user {primary.UserName} already has a WorkSpace in directory {sw.DirectoryId}.");
                if (code != null)
                {
                    response.FailedStandbyRequests.Add(new FailedCreateStandbyWorkspacesRequest { ErrorCode = code, ErrorMessage = message, StandbyWorkspaceRequest = StandInState.Clone(sw) });
                    continue;
                }

                var target = standbyRegion.Value;
                var directory = target.WorkspaceDirectories.First(d => d.DirectoryId == sw.DirectoryId);
                var standby = new Workspace
                {
                    WorkspaceId = StandInState.NewId("ws-"),
                    DirectoryId = sw.DirectoryId,
                    UserName = primary.UserName,
                    BundleId = primary.BundleId,
                    State = WorkspaceState.PENDING,
                    SubnetId = directory.SubnetIds?.FirstOrDefault(),
                    RootVolumeEncryptionEnabled = primary.RootVolumeEncryptionEnabled,
                    UserVolumeEncryptionEnabled = primary.UserVolumeEncryptionEnabled,
                    VolumeEncryptionKey = sw.VolumeEncryptionKey,
                    WorkspaceProperties = StandInState.Clone(primary.WorkspaceProperties),
                    RelatedWorkspaces = new List<RelatedWorkspaceProperties>
                    {
                        new() { Region = c.RegionName, WorkspaceId = primary.WorkspaceId, State = primary.State, Type = StandbyWorkspaceRelationshipType.PRIMARY }
                    }
                };
                target.Workspaces.Add(standby);
                if (sw.Tags != null) target.SetTags(standby.WorkspaceId, sw.Tags.Select(t => new StandInTag { Key = t.Key, Value = t.Value }));
                primary.RelatedWorkspaces ??= new List<RelatedWorkspaceProperties>();
                primary.RelatedWorkspaces.Add(new RelatedWorkspaceProperties
                {
                    Region = standbyRegion.Key, WorkspaceId = standby.WorkspaceId, State = WorkspaceState.PENDING, Type = StandbyWorkspaceRelationshipType.STANDBY
                });
                var count = target.Workspaces.Count;
                target.Later(standby.WorkspaceId, () =>
                {
                    standby.State = WorkspaceState.STOPPED;
                    standby.ComputerName = "WSAMZN-" + standby.WorkspaceId.Substring(3, 8).ToUpperInvariant();
                    // AWS gives a WorkSpace an address from its directory's subnet; this stub
                    // derives one from the region's WorkSpace count when the call ran, whatever
                    // the subnet: a count of 3 gives 10.1.0.7.
                    standby.IpAddress = $"10.1.{count / 250 % 250}.{count % 250 + 4}";
                    var link = primary.RelatedWorkspaces.FirstOrDefault(x => x.WorkspaceId == standby.WorkspaceId);
                    if (link != null) link.State = standby.State;
                });
                response.PendingStandbyRequests.Add(new PendingCreateStandbyWorkspacesRequest
                {
                    DirectoryId = standby.DirectoryId, State = standby.State, UserName = standby.UserName, WorkspaceId = standby.WorkspaceId
                });
            }
            return response;
        }
    }
}

namespace Amazon.WorkSpaces.Model
{
    public class CreateStandbyWorkspacesRequest : AmazonWebServiceRequest
    {
        public string PrimaryRegion { get; set; }
        public List<StandbyWorkspace> StandbyWorkspaces { get; set; } = AWSConfigs.InitializeCollections ? new List<StandbyWorkspace>() : null;
    }

    public class CreateStandbyWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedCreateStandbyWorkspacesRequest> FailedStandbyRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedCreateStandbyWorkspacesRequest>() : null;
        public List<PendingCreateStandbyWorkspacesRequest> PendingStandbyRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<PendingCreateStandbyWorkspacesRequest>() : null;
    }

    public class StandbyWorkspace
    {
        public string DirectoryId { get; set; }
        public string PrimaryWorkspaceId { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
        public string VolumeEncryptionKey { get; set; }
    }

    public class FailedCreateStandbyWorkspacesRequest
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public StandbyWorkspace StandbyWorkspaceRequest { get; set; }
    }

    public class PendingCreateStandbyWorkspacesRequest
    {
        public string DirectoryId { get; set; }
        public WorkspaceState State { get; set; }
        public string UserName { get; set; }
        public string WorkspaceId { get; set; }
    }
}
