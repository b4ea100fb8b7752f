// Replacement for AWSSDK.WorkSpaces (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.WorkSpaces
{
    public partial interface IAmazonWorkSpaces : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonWorkSpacesConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonWorkSpacesClient(awsCredentials, (AmazonWorkSpacesConfig)clientConfig);
    }

    public partial class AmazonWorkSpacesConfig : ClientConfig
    {
        public AmazonWorkSpacesConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "workspaces";
        }

        public override string ServiceVersion => "2015-04-08";

        public override string UserAgent => "aws-standin/WorkSpaces";

        public override string RegionEndpointServiceName => "workspaces";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "workspaces");
    }

    public partial class AmazonWorkSpacesClient : StandInClient, IAmazonWorkSpaces
    {
        /// <summary>
        /// With no credentials given, the SDK client resolves them from its default credential
        /// chain; this stub instead passes null straight on to StandInClient, as the region-only
        /// and config-only constructors also do.
        /// </summary>
        public AmazonWorkSpacesClient() : this(null, new AmazonWorkSpacesConfig()) { }

        public AmazonWorkSpacesClient(Amazon.RegionEndpoint region) : this(null, new AmazonWorkSpacesConfig { RegionEndpoint = region }) { }

        public AmazonWorkSpacesClient(AmazonWorkSpacesConfig config) : this(null, config) { }

        public AmazonWorkSpacesClient(AWSCredentials credentials) : this(credentials, new AmazonWorkSpacesConfig()) { }

        public AmazonWorkSpacesClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonWorkSpacesConfig { RegionEndpoint = region }) { }

        public AmazonWorkSpacesClient(AWSCredentials credentials, AmazonWorkSpacesConfig config) : base(credentials, config) { }

        public AmazonWorkSpacesClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonWorkSpacesException : AmazonServiceException
    {
        public AmazonWorkSpacesException(string message) : base(message) { }

        public AmazonWorkSpacesException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonWorkSpacesException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
