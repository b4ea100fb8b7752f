// Replacement for AWSSDK.WorkSpaces (not served here): the constant (enum) classes the code and the stand-in use.
using Amazon.Runtime;

namespace Amazon.WorkSpaces
{
    public class RunningMode : ConstantClass
    {
        public static readonly RunningMode ALWAYS_ON = new RunningMode("ALWAYS_ON");
        public static readonly RunningMode AUTO_STOP = new RunningMode("AUTO_STOP");
        public static readonly RunningMode MANUAL = new RunningMode("MANUAL");

        public RunningMode(string value) : base(value) { }

        public static RunningMode FindValue(string value) => FindValue<RunningMode>(value);

        public static implicit operator RunningMode(string value) => FindValue(value);
    }

    public class WorkspaceState : ConstantClass
    {
        public static readonly WorkspaceState AVAILABLE = new WorkspaceState("AVAILABLE");
        public static readonly WorkspaceState ERROR = new WorkspaceState("ERROR");
        public static readonly WorkspaceState IMPAIRED = new WorkspaceState("IMPAIRED");
        public static readonly WorkspaceState MAINTENANCE = new WorkspaceState("MAINTENANCE");
        public static readonly WorkspaceState PENDING = new WorkspaceState("PENDING");
        public static readonly WorkspaceState REBOOTING = new WorkspaceState("REBOOTING");
        public static readonly WorkspaceState REBUILDING = new WorkspaceState("REBUILDING");
        public static readonly WorkspaceState RESTORING = new WorkspaceState("RESTORING");
        public static readonly WorkspaceState STARTING = new WorkspaceState("STARTING");
        public static readonly WorkspaceState STOPPED = new WorkspaceState("STOPPED");
        public static readonly WorkspaceState STOPPING = new WorkspaceState("STOPPING");
        public static readonly WorkspaceState SUSPENDED = new WorkspaceState("SUSPENDED");
        public static readonly WorkspaceState TERMINATED = new WorkspaceState("TERMINATED");
        public static readonly WorkspaceState TERMINATING = new WorkspaceState("TERMINATING");
        public static readonly WorkspaceState UNHEALTHY = new WorkspaceState("UNHEALTHY");
        public static readonly WorkspaceState UPDATING = new WorkspaceState("UPDATING");
        public static readonly WorkspaceState ADMIN_MAINTENANCE = new WorkspaceState("ADMIN_MAINTENANCE");

        public WorkspaceState(string value) : base(value) { }

        public static WorkspaceState FindValue(string value) => FindValue<WorkspaceState>(value);

        public static implicit operator WorkspaceState(string value) => FindValue(value);
    }

    public class Compute : ConstantClass
    {
        public static readonly Compute VALUE = new Compute("VALUE");
        public static readonly Compute STANDARD = new Compute("STANDARD");
        public static readonly Compute PERFORMANCE = new Compute("PERFORMANCE");
        public static readonly Compute POWER = new Compute("POWER");
        public static readonly Compute POWERPRO = new Compute("POWERPRO");
        public static readonly Compute GRAPHICS = new Compute("GRAPHICS");
        public static readonly Compute GRAPHICSPRO = new Compute("GRAPHICSPRO");
        public static readonly Compute GRAPHICS_G4DN = new Compute("GRAPHICS_G4DN");
        public static readonly Compute GRAPHICSPRO_G4DN = new Compute("GRAPHICSPRO_G4DN");
        public static readonly Compute GENERALPURPOSE_4XLARGE = new Compute("GENERALPURPOSE_4XLARGE");
        public static readonly Compute GENERALPURPOSE_8XLARGE = new Compute("GENERALPURPOSE_8XLARGE");

        public Compute(string value) : base(value) { }

        public static Compute FindValue(string value) => FindValue<Compute>(value);

        public static implicit operator Compute(string value) => FindValue(value);
    }

    public class WorkspaceImageState : ConstantClass
    {
        public static readonly WorkspaceImageState AVAILABLE = new WorkspaceImageState("AVAILABLE");
        public static readonly WorkspaceImageState ERROR = new WorkspaceImageState("ERROR");
        public static readonly WorkspaceImageState PENDING = new WorkspaceImageState("PENDING");

        public WorkspaceImageState(string value) : base(value) { }

        public static WorkspaceImageState FindValue(string value) => FindValue<WorkspaceImageState>(value);

        public static implicit operator WorkspaceImageState(string value) => FindValue(value);
    }

    public class WorkspaceBundleState : ConstantClass
    {
        public static readonly WorkspaceBundleState AVAILABLE = new WorkspaceBundleState("AVAILABLE");
        public static readonly WorkspaceBundleState ERROR = new WorkspaceBundleState("ERROR");
        public static readonly WorkspaceBundleState PENDING = new WorkspaceBundleState("PENDING");

        public WorkspaceBundleState(string value) : base(value) { }

        public static WorkspaceBundleState FindValue(string value) => FindValue<WorkspaceBundleState>(value);

        public static implicit operator WorkspaceBundleState(string value) => FindValue(value);
    }

    public class BundleType : ConstantClass
    {
        public static readonly BundleType REGULAR = new BundleType("REGULAR");
        public static readonly BundleType STANDBY = new BundleType("STANDBY");

        public BundleType(string value) : base(value) { }

        public static BundleType FindValue(string value) => FindValue<BundleType>(value);

        public static implicit operator BundleType(string value) => FindValue(value);
    }

    public class OperatingSystemType : ConstantClass
    {
        public static readonly OperatingSystemType LINUX = new OperatingSystemType("LINUX");
        public static readonly OperatingSystemType WINDOWS = new OperatingSystemType("WINDOWS");

        public OperatingSystemType(string value) : base(value) { }

        public static OperatingSystemType FindValue(string value) => FindValue<OperatingSystemType>(value);

        public static implicit operator OperatingSystemType(string value) => FindValue(value);
    }

    /// <summary>
    /// The SDK declares more operating system names than this stub, for example UBUNTU_20_04,
    /// ROCKY_8 and WINDOWS_SERVER_2016. Only the names listed here exist as named static fields.
    /// </summary>
    public class OperatingSystemName : ConstantClass
    {
        public static readonly OperatingSystemName AMAZON_LINUX_2 = new OperatingSystemName("AMAZON_LINUX_2");
        public static readonly OperatingSystemName UBUNTU_22_04 = new OperatingSystemName("UBUNTU_22_04");
        public static readonly OperatingSystemName WINDOWS_10 = new OperatingSystemName("WINDOWS_10");
        public static readonly OperatingSystemName WINDOWS_11 = new OperatingSystemName("WINDOWS_11");
        public static readonly OperatingSystemName WINDOWS_SERVER_2019 = new OperatingSystemName("WINDOWS_SERVER_2019");
        public static readonly OperatingSystemName WINDOWS_SERVER_2022 = new OperatingSystemName("WINDOWS_SERVER_2022");
        public static readonly OperatingSystemName UNKNOWN = new OperatingSystemName("UNKNOWN");

        public OperatingSystemName(string value) : base(value) { }

        public static OperatingSystemName FindValue(string value) => FindValue<OperatingSystemName>(value);

        public static implicit operator OperatingSystemName(string value) => FindValue(value);
    }

    public class WorkspaceImageRequiredTenancy : ConstantClass
    {
        public static readonly WorkspaceImageRequiredTenancy DEDICATED = new WorkspaceImageRequiredTenancy("DEDICATED");
        public static readonly WorkspaceImageRequiredTenancy DEFAULT = new WorkspaceImageRequiredTenancy("DEFAULT");

        public WorkspaceImageRequiredTenancy(string value) : base(value) { }

        public static WorkspaceImageRequiredTenancy FindValue(string value) => FindValue<WorkspaceImageRequiredTenancy>(value);

        public static implicit operator WorkspaceImageRequiredTenancy(string value) => FindValue(value);
    }

    public class WorkspaceDirectoryState : ConstantClass
    {
        public static readonly WorkspaceDirectoryState DEREGISTERED = new WorkspaceDirectoryState("DEREGISTERED");
        public static readonly WorkspaceDirectoryState DEREGISTERING = new WorkspaceDirectoryState("DEREGISTERING");
        public static readonly WorkspaceDirectoryState ERROR = new WorkspaceDirectoryState("ERROR");
        public static readonly WorkspaceDirectoryState REGISTERED = new WorkspaceDirectoryState("REGISTERED");
        public static readonly WorkspaceDirectoryState REGISTERING = new WorkspaceDirectoryState("REGISTERING");

        public WorkspaceDirectoryState(string value) : base(value) { }

        public static WorkspaceDirectoryState FindValue(string value) => FindValue<WorkspaceDirectoryState>(value);

        public static implicit operator WorkspaceDirectoryState(string value) => FindValue(value);
    }

    public class WorkspaceDirectoryType : ConstantClass
    {
        public static readonly WorkspaceDirectoryType AD_CONNECTOR = new WorkspaceDirectoryType("AD_CONNECTOR");
        public static readonly WorkspaceDirectoryType SIMPLE_AD = new WorkspaceDirectoryType("SIMPLE_AD");
        public static readonly WorkspaceDirectoryType CUSTOMER_MANAGED = new WorkspaceDirectoryType("CUSTOMER_MANAGED");
        public static readonly WorkspaceDirectoryType AWS_IAM_IDENTITY_CENTER = new WorkspaceDirectoryType("AWS_IAM_IDENTITY_CENTER");

        public WorkspaceDirectoryType(string value) : base(value) { }

        public static WorkspaceDirectoryType FindValue(string value) => FindValue<WorkspaceDirectoryType>(value);

        public static implicit operator WorkspaceDirectoryType(string value) => FindValue(value);
    }

    public class Tenancy : ConstantClass
    {
        public static readonly Tenancy DEDICATED = new Tenancy("DEDICATED");
        public static readonly Tenancy SHARED = new Tenancy("SHARED");

        public Tenancy(string value) : base(value) { }

        public static Tenancy FindValue(string value) => FindValue<Tenancy>(value);

        public static implicit operator Tenancy(string value) => FindValue(value);
    }

    public class ConnectionState : ConstantClass
    {
        public static readonly ConnectionState CONNECTED = new ConnectionState("CONNECTED");
        public static readonly ConnectionState DISCONNECTED = new ConnectionState("DISCONNECTED");
        public static readonly ConnectionState UNKNOWN = new ConnectionState("UNKNOWN");

        public ConnectionState(string value) : base(value) { }

        public static ConnectionState FindValue(string value) => FindValue<ConnectionState>(value);

        public static implicit operator ConnectionState(string value) => FindValue(value);
    }

    public class AssociationStatus : ConstantClass
    {
        public static readonly AssociationStatus ASSOCIATED_WITH_OWNER_ACCOUNT = new AssociationStatus("ASSOCIATED_WITH_OWNER_ACCOUNT");
        public static readonly AssociationStatus ASSOCIATED_WITH_SHARED_ACCOUNT = new AssociationStatus("ASSOCIATED_WITH_SHARED_ACCOUNT");
        public static readonly AssociationStatus NOT_ASSOCIATED = new AssociationStatus("NOT_ASSOCIATED");
        public static readonly AssociationStatus PENDING_ASSOCIATION = new AssociationStatus("PENDING_ASSOCIATION");
        public static readonly AssociationStatus PENDING_DISASSOCIATION = new AssociationStatus("PENDING_DISASSOCIATION");

        public AssociationStatus(string value) : base(value) { }

        public static AssociationStatus FindValue(string value) => FindValue<AssociationStatus>(value);

        public static implicit operator AssociationStatus(string value) => FindValue(value);
    }

    public class ConnectionAliasState : ConstantClass
    {
        public static readonly ConnectionAliasState CREATED = new ConnectionAliasState("CREATED");
        public static readonly ConnectionAliasState CREATING = new ConnectionAliasState("CREATING");
        public static readonly ConnectionAliasState DELETING = new ConnectionAliasState("DELETING");

        public ConnectionAliasState(string value) : base(value) { }

        public static ConnectionAliasState FindValue(string value) => FindValue<ConnectionAliasState>(value);

        public static implicit operator ConnectionAliasState(string value) => FindValue(value);
    }

    public class StandbyWorkspaceRelationshipType : ConstantClass
    {
        public static readonly StandbyWorkspaceRelationshipType PRIMARY = new StandbyWorkspaceRelationshipType("PRIMARY");
        public static readonly StandbyWorkspaceRelationshipType STANDBY = new StandbyWorkspaceRelationshipType("STANDBY");

        public StandbyWorkspaceRelationshipType(string value) : base(value) { }

        public static StandbyWorkspaceRelationshipType FindValue(string value) => FindValue<StandbyWorkspaceRelationshipType>(value);

        public static implicit operator StandbyWorkspaceRelationshipType(string value) => FindValue(value);
    }

    public class AGAModeForDirectoryEnum : ConstantClass
    {
        public static readonly AGAModeForDirectoryEnum DISABLED = new AGAModeForDirectoryEnum("DISABLED");
        public static readonly AGAModeForDirectoryEnum ENABLED_AUTO = new AGAModeForDirectoryEnum("ENABLED_AUTO");

        public AGAModeForDirectoryEnum(string value) : base(value) { }

        public static AGAModeForDirectoryEnum FindValue(string value) => FindValue<AGAModeForDirectoryEnum>(value);

        public static implicit operator AGAModeForDirectoryEnum(string value) => FindValue(value);
    }

    public class AGAPreferredProtocolForDirectory : ConstantClass
    {
        public static readonly AGAPreferredProtocolForDirectory NONE = new AGAPreferredProtocolForDirectory("NONE");
        public static readonly AGAPreferredProtocolForDirectory TCP = new AGAPreferredProtocolForDirectory("TCP");

        public AGAPreferredProtocolForDirectory(string value) : base(value) { }

        public static AGAPreferredProtocolForDirectory FindValue(string value) => FindValue<AGAPreferredProtocolForDirectory>(value);

        public static implicit operator AGAPreferredProtocolForDirectory(string value) => FindValue(value);
    }

    public class PoolsRunningMode : ConstantClass
    {
        public static readonly PoolsRunningMode ALWAYS_ON = new PoolsRunningMode("ALWAYS_ON");
        public static readonly PoolsRunningMode AUTO_STOP = new PoolsRunningMode("AUTO_STOP");

        public PoolsRunningMode(string value) : base(value) { }

        public static PoolsRunningMode FindValue(string value) => FindValue<PoolsRunningMode>(value);

        public static implicit operator PoolsRunningMode(string value) => FindValue(value);
    }

    public class WorkspacesPoolState : ConstantClass
    {
        public static readonly WorkspacesPoolState CREATING = new WorkspacesPoolState("CREATING");
        public static readonly WorkspacesPoolState DELETING = new WorkspacesPoolState("DELETING");
        public static readonly WorkspacesPoolState RUNNING = new WorkspacesPoolState("RUNNING");
        public static readonly WorkspacesPoolState STARTING = new WorkspacesPoolState("STARTING");
        public static readonly WorkspacesPoolState STOPPED = new WorkspacesPoolState("STOPPED");
        public static readonly WorkspacesPoolState STOPPING = new WorkspacesPoolState("STOPPING");
        public static readonly WorkspacesPoolState UPDATING = new WorkspacesPoolState("UPDATING");

        public WorkspacesPoolState(string value) : base(value) { }

        public static WorkspacesPoolState FindValue(string value) => FindValue<WorkspacesPoolState>(value);

        public static implicit operator WorkspacesPoolState(string value) => FindValue(value);
    }

    public class AuthenticationType : ConstantClass
    {
        public static readonly AuthenticationType SAML = new AuthenticationType("SAML");

        public AuthenticationType(string value) : base(value) { }

        public static AuthenticationType FindValue(string value) => FindValue<AuthenticationType>(value);

        public static implicit operator AuthenticationType(string value) => FindValue(value);
    }

    public class SessionConnectionState : ConstantClass
    {
        public static readonly SessionConnectionState CONNECTED = new SessionConnectionState("CONNECTED");
        public static readonly SessionConnectionState NOT_CONNECTED = new SessionConnectionState("NOT_CONNECTED");

        public SessionConnectionState(string value) : base(value) { }

        public static SessionConnectionState FindValue(string value) => FindValue<SessionConnectionState>(value);

        public static implicit operator SessionConnectionState(string value) => FindValue(value);
    }

    public class UserIdentityType : ConstantClass
    {
        public static readonly UserIdentityType AWS_DIRECTORY_SERVICE = new UserIdentityType("AWS_DIRECTORY_SERVICE");
        public static readonly UserIdentityType AWS_IAM_IDENTITY_CENTER = new UserIdentityType("AWS_IAM_IDENTITY_CENTER");
        public static readonly UserIdentityType CUSTOMER_MANAGED = new UserIdentityType("CUSTOMER_MANAGED");

        public UserIdentityType(string value) : base(value) { }

        public static UserIdentityType FindValue(string value) => FindValue<UserIdentityType>(value);

        public static implicit operator UserIdentityType(string value) => FindValue(value);
    }
}
