// Replacement for AWSSDK.AppStream (not served here): the constant (enum) classes the code and the stand-in use.
using Amazon.Runtime;

namespace Amazon.AppStream
{
    public class FleetState : ConstantClass
    {
        public static readonly FleetState RUNNING = new FleetState("RUNNING");
        public static readonly FleetState STARTING = new FleetState("STARTING");
        public static readonly FleetState STOPPED = new FleetState("STOPPED");
        public static readonly FleetState STOPPING = new FleetState("STOPPING");

        public FleetState(string value) : base(value) { }

        public static FleetState FindValue(string value) => FindValue<FleetState>(value);

        public static implicit operator FleetState(string value) => FindValue(value);
    }

    public class FleetType : ConstantClass
    {
        public static readonly FleetType ALWAYS_ON = new FleetType("ALWAYS_ON");
        public static readonly FleetType ELASTIC = new FleetType("ELASTIC");
        public static readonly FleetType ON_DEMAND = new FleetType("ON_DEMAND");

        public FleetType(string value) : base(value) { }

        public static FleetType FindValue(string value) => FindValue<FleetType>(value);

        public static implicit operator FleetType(string value) => FindValue(value);
    }

    public class PlatformType : ConstantClass
    {
        public static readonly PlatformType AMAZON_LINUX2 = new PlatformType("AMAZON_LINUX2");
        public static readonly PlatformType RHEL8 = new PlatformType("RHEL8");
        public static readonly PlatformType ROCKY_LINUX8 = new PlatformType("ROCKY_LINUX8");
        public static readonly PlatformType WINDOWS = new PlatformType("WINDOWS");
        public static readonly PlatformType WINDOWS_SERVER_2016 = new PlatformType("WINDOWS_SERVER_2016");
        public static readonly PlatformType WINDOWS_SERVER_2019 = new PlatformType("WINDOWS_SERVER_2019");
        public static readonly PlatformType WINDOWS_SERVER_2022 = new PlatformType("WINDOWS_SERVER_2022");

        public PlatformType(string value) : base(value) { }

        public static PlatformType FindValue(string value) => FindValue<PlatformType>(value);

        public static implicit operator PlatformType(string value) => FindValue(value);
    }

    public class SessionState : ConstantClass
    {
        public static readonly SessionState ACTIVE = new SessionState("ACTIVE");
        public static readonly SessionState EXPIRED = new SessionState("EXPIRED");
        public static readonly SessionState PENDING = new SessionState("PENDING");

        public SessionState(string value) : base(value) { }

        public static SessionState FindValue(string value) => FindValue<SessionState>(value);

        public static implicit operator SessionState(string value) => FindValue(value);
    }

    public class SessionConnectionState : ConstantClass
    {
        public static readonly SessionConnectionState CONNECTED = new SessionConnectionState("CONNECTED");
        public static readonly SessionConnectionState NOT_CONNECTED = new SessionConnectionState("NOT_CONNECTED");

        public SessionConnectionState(string value) : base(value) { }

        public static SessionConnectionState FindValue(string value) => FindValue<SessionConnectionState>(value);

        public static implicit operator SessionConnectionState(string value) => FindValue(value);
    }

    public class AuthenticationType : ConstantClass
    {
        public static readonly AuthenticationType API = new AuthenticationType("API");
        public static readonly AuthenticationType AWS_AD = new AuthenticationType("AWS_AD");
        public static readonly AuthenticationType SAML = new AuthenticationType("SAML");
        public static readonly AuthenticationType USERPOOL = new AuthenticationType("USERPOOL");

        public AuthenticationType(string value) : base(value) { }

        public static AuthenticationType FindValue(string value) => FindValue<AuthenticationType>(value);

        public static implicit operator AuthenticationType(string value) => FindValue(value);
    }

    public class ImageState : ConstantClass
    {
        public static readonly ImageState AVAILABLE = new ImageState("AVAILABLE");
        public static readonly ImageState COPYING = new ImageState("COPYING");
        public static readonly ImageState CREATING = new ImageState("CREATING");
        public static readonly ImageState DELETING = new ImageState("DELETING");
        public static readonly ImageState FAILED = new ImageState("FAILED");
        public static readonly ImageState IMPORTING = new ImageState("IMPORTING");
        public static readonly ImageState PENDING = new ImageState("PENDING");

        public ImageState(string value) : base(value) { }

        public static ImageState FindValue(string value) => FindValue<ImageState>(value);

        public static implicit operator ImageState(string value) => FindValue(value);
    }

    public class VisibilityType : ConstantClass
    {
        public static readonly VisibilityType PRIVATE = new VisibilityType("PRIVATE");
        public static readonly VisibilityType PUBLIC = new VisibilityType("PUBLIC");
        public static readonly VisibilityType SHARED = new VisibilityType("SHARED");

        public VisibilityType(string value) : base(value) { }

        public static VisibilityType FindValue(string value) => FindValue<VisibilityType>(value);

        public static implicit operator VisibilityType(string value) => FindValue(value);
    }
}
