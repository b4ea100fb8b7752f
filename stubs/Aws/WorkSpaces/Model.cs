// Replacement for AWSSDK.WorkSpaces (not served here): the model types the code uses (list properties start empty when AWSConfigs.InitializeCollections is true, as in SDK v4).
using Amazon.Runtime;

namespace Amazon.WorkSpaces.Model
{
    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class WorkspacesPoolSession
    {
        public AuthenticationType AuthenticationType { get; set; }
        public SessionConnectionState ConnectionState { get; set; }
        public DateTime? ExpirationTime { get; set; }
        public string InstanceId { get; set; }
        public string PoolId { get; set; }
        public string SessionId { get; set; }
        public DateTime? StartTime { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// The SDK's Workspace class carries more properties than this stub, such as
    /// ModificationStates. Only the properties declared here can be set or read in this code.
    /// </summary>
    public class Workspace
    {
        public string BundleId { get; set; }
        public string ComputerName { get; set; }
        public string DirectoryId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string IpAddress { get; set; }
        public List<RelatedWorkspaceProperties> RelatedWorkspaces { get; set; } = AWSConfigs.InitializeCollections ? new List<RelatedWorkspaceProperties>() : null;
        public bool? RootVolumeEncryptionEnabled { get; set; }
        public WorkspaceState State { get; set; }
        public string SubnetId { get; set; }
        public string UserName { get; set; }
        public bool? UserVolumeEncryptionEnabled { get; set; }
        public string VolumeEncryptionKey { get; set; }
        public string WorkspaceId { get; set; }
        public string WorkspaceName { get; set; }
        public WorkspaceProperties WorkspaceProperties { get; set; }
    }

    public class RelatedWorkspaceProperties
    {
        public string Region { get; set; }
        public WorkspaceState State { get; set; }
        public StandbyWorkspaceRelationshipType Type { get; set; }
        public string WorkspaceId { get; set; }
    }

    public class WorkspaceProperties
    {
        public Compute ComputeTypeName { get; set; }
        public bool? NestedVirtualizationEnabled { get; set; }
        public OperatingSystemName OperatingSystemName { get; set; }
        public List<string> Protocols { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public int? RootVolumeSizeGib { get; set; }
        public RunningMode RunningMode { get; set; }
        public int? RunningModeAutoStopTimeoutInMinutes { get; set; }
        public int? UserVolumeSizeGib { get; set; }
    }

    public class WorkspaceRequest
    {
        public string BundleId { get; set; }
        public string DirectoryId { get; set; }
        public bool? RootVolumeEncryptionEnabled { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
        public string UserName { get; set; }
        public bool? UserVolumeEncryptionEnabled { get; set; }
        public string VolumeEncryptionKey { get; set; }
        public string WorkspaceName { get; set; }
        public WorkspaceProperties WorkspaceProperties { get; set; }
    }

    public class FailedCreateWorkspaceRequest
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public WorkspaceRequest WorkspaceRequest { get; set; }
    }

    public class FailedWorkspaceChangeRequest
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string WorkspaceId { get; set; }
    }

    public class TerminateRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class StartRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class StopRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class RebootRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class RebuildRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class ComputeType
    {
        public Compute Name { get; set; }
    }

    public class RootStorage
    {
        public string Capacity { get; set; }
    }

    public class UserStorage
    {
        public string Capacity { get; set; }
    }

    public class WorkspaceBundle
    {
        public string BundleId { get; set; }
        public BundleType BundleType { get; set; }
        public ComputeType ComputeType { get; set; }
        public DateTime? CreationTime { get; set; }
        public string Description { get; set; }
        public string ImageId { get; set; }
        public DateTime? LastUpdatedTime { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public RootStorage RootStorage { get; set; }
        public WorkspaceBundleState State { get; set; }
        public UserStorage UserStorage { get; set; }
    }

    public class OperatingSystem
    {
        public OperatingSystemType Type { get; set; }
    }

    public class UpdateResult
    {
        public string Description { get; set; }
        public bool? UpdateAvailable { get; set; }
    }

    public class WorkspaceImage
    {
        public DateTime? Created { get; set; }
        public string Description { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ImageId { get; set; }
        public string Name { get; set; }
        public OperatingSystem OperatingSystem { get; set; }
        public string OwnerAccountId { get; set; }
        public WorkspaceImageRequiredTenancy RequiredTenancy { get; set; }
        public WorkspaceImageState State { get; set; }
        public UpdateResult Updates { get; set; }
    }

    /// <summary>
    /// The SDK's WorkspaceDirectory also has properties this stub leaves out, such as
    /// DnsIpAddresses and WorkspaceSecurityGroupId. Only the properties listed here exist on this
    /// type.
    /// </summary>
    public class WorkspaceDirectory
    {
        public string Alias { get; set; }
        public string DirectoryId { get; set; }
        public string DirectoryName { get; set; }
        public WorkspaceDirectoryType DirectoryType { get; set; }
        public string IamRoleId { get; set; }
        public UserIdentityType UserIdentityType { get; set; }
        public DefaultWorkspaceCreationProperties WorkspaceCreationProperties { get; set; }
        public string RegistrationCode { get; set; }
        public WorkspaceDirectoryState State { get; set; }
        public List<string> SubnetIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public Tenancy Tenancy { get; set; }
        public StreamingProperties StreamingProperties { get; set; }
    }

    /// <summary>
    /// The SDK class also holds creation defaults such as EnableInternetAccess and
    /// CustomSecurityGroupId; this stub keeps only DefaultOu.
    /// </summary>
    public class DefaultWorkspaceCreationProperties
    {
        public string DefaultOu { get; set; }
    }

    public class GlobalAcceleratorForDirectory
    {
        public AGAModeForDirectoryEnum Mode { get; set; }
        public AGAPreferredProtocolForDirectory PreferredProtocol { get; set; }
    }

    public class StreamingProperties
    {
        public GlobalAcceleratorForDirectory GlobalAccelerator { get; set; }
    }

    public class WorkspaceConnectionStatus
    {
        public ConnectionState ConnectionState { get; set; }
        public DateTime? ConnectionStateCheckTimestamp { get; set; }
        public DateTime? LastKnownUserConnectionTimestamp { get; set; }
        public string WorkspaceId { get; set; }
    }

    public class ConnectionAliasAssociation
    {
        public AssociationStatus AssociationStatus { get; set; }
        public string ResourceId { get; set; }
    }

    public class ConnectionAlias
    {
        public string AliasId { get; set; }
        public List<ConnectionAliasAssociation> Associations { get; set; } = AWSConfigs.InitializeCollections ? new List<ConnectionAliasAssociation>() : null;
        public string ConnectionString { get; set; }
        public string OwnerAccountId { get; set; }
        public ConnectionAliasState State { get; set; }
    }

    public class CapacityStatus
    {
        public int? ActiveUserSessions { get; set; }
        public int? ActualUserSessions { get; set; }
        public int? AvailableUserSessions { get; set; }
        public int? DesiredUserSessions { get; set; }
    }

    public class TimeoutSettings
    {
        public int? DisconnectTimeoutInSeconds { get; set; }
        public int? IdleDisconnectTimeoutInSeconds { get; set; }
        public int? MaxUserDurationInSeconds { get; set; }
    }

    /// <summary>
    /// The SDK's WorkspacesPool also reports an Errors list, which this stub does not declare.
    /// </summary>
    public class WorkspacesPool
    {
        public string BundleId { get; set; }
        public CapacityStatus CapacityStatus { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string Description { get; set; }
        public string DirectoryId { get; set; }
        public string PoolArn { get; set; }
        public string PoolId { get; set; }
        public string PoolName { get; set; }
        public PoolsRunningMode RunningMode { get; set; }
        public WorkspacesPoolState State { get; set; }
        public TimeoutSettings TimeoutSettings { get; set; }
    }
}

namespace Amazon.WorkSpaces.Model.Internal.MarshallTransformations
{
    // One file of the code imports this namespace and uses nothing from it; this type only keeps the namespace present.
    internal static class NamespaceAnchor
    {
    }
}
