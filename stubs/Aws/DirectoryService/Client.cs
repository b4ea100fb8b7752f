// Replacement for AWSSDK.DirectoryService (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.DirectoryService
{
    public partial interface IAmazonDirectoryService : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonDirectoryServiceConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonDirectoryServiceClient(awsCredentials, (AmazonDirectoryServiceConfig)clientConfig);
    }

    public partial class AmazonDirectoryServiceConfig : ClientConfig
    {
        public AmazonDirectoryServiceConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "ds";
        }

        public override string ServiceVersion => "2015-04-16";

        /// <summary>
        /// This is a fixed string, whereas the SDK's config builds its user agent from the SDK
        /// version and the runtime.
        /// </summary>
        public override string UserAgent => "aws-standin/DirectoryService";

        public override string RegionEndpointServiceName => "ds";

        /// <summary>
        /// The parameters are ignored and the endpoint comes from StandInDefaults for the service
        /// name, whereas the SDK resolves it through its endpoint rules from the region and
        /// settings.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "ds");
    }

    public partial class AmazonDirectoryServiceClient : StandInClient, IAmazonDirectoryService
    {
        public AmazonDirectoryServiceClient() : this(null, new AmazonDirectoryServiceConfig()) { }

        public AmazonDirectoryServiceClient(Amazon.RegionEndpoint region) : this(null, new AmazonDirectoryServiceConfig { RegionEndpoint = region }) { }

        public AmazonDirectoryServiceClient(AmazonDirectoryServiceConfig config) : this(null, config) { }

        public AmazonDirectoryServiceClient(AWSCredentials credentials) : this(credentials, new AmazonDirectoryServiceConfig()) { }

        public AmazonDirectoryServiceClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonDirectoryServiceConfig { RegionEndpoint = region }) { }

        public AmazonDirectoryServiceClient(AWSCredentials credentials, AmazonDirectoryServiceConfig config) : base(credentials, config) { }

        public AmazonDirectoryServiceClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonDirectoryServiceException : AmazonServiceException
    {
        public AmazonDirectoryServiceException(string message) : base(message) { }

        public AmazonDirectoryServiceException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonDirectoryServiceException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
