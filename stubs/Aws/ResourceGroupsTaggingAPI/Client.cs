// Replacement for AWSSDK.ResourceGroupsTaggingAPI (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.ResourceGroupsTaggingAPI
{
    public partial interface IAmazonResourceGroupsTaggingAPI : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonResourceGroupsTaggingAPIConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonResourceGroupsTaggingAPIClient(awsCredentials, (AmazonResourceGroupsTaggingAPIConfig)clientConfig);
    }

    public partial class AmazonResourceGroupsTaggingAPIConfig : ClientConfig
    {
        public AmazonResourceGroupsTaggingAPIConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "tagging";
        }

        public override string ServiceVersion => "2017-01-26";

        /// <summary>
        /// This is a fixed string here, whereas the SDK's config builds its user agent from the
        /// service name and the SDK version.
        /// </summary>
        public override string UserAgent => "aws-standin/ResourceGroupsTaggingAPI";

        public override string RegionEndpointServiceName => "tagging";

        /// <summary>
        /// The parameters are ignored and StandInDefaults.Endpoint decides the endpoint, whereas
        /// the SDK resolves it through the service's endpoint rules.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "tagging");
    }

    public partial class AmazonResourceGroupsTaggingAPIClient : StandInClient, IAmazonResourceGroupsTaggingAPI
    {
        public AmazonResourceGroupsTaggingAPIClient() : this(null, new AmazonResourceGroupsTaggingAPIConfig()) { }

        public AmazonResourceGroupsTaggingAPIClient(Amazon.RegionEndpoint region) : this(null, new AmazonResourceGroupsTaggingAPIConfig { RegionEndpoint = region }) { }

        public AmazonResourceGroupsTaggingAPIClient(AmazonResourceGroupsTaggingAPIConfig config) : this(null, config) { }

        public AmazonResourceGroupsTaggingAPIClient(AWSCredentials credentials) : this(credentials, new AmazonResourceGroupsTaggingAPIConfig()) { }

        public AmazonResourceGroupsTaggingAPIClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonResourceGroupsTaggingAPIConfig { RegionEndpoint = region }) { }

        public AmazonResourceGroupsTaggingAPIClient(AWSCredentials credentials, AmazonResourceGroupsTaggingAPIConfig config) : base(credentials, config) { }

        public AmazonResourceGroupsTaggingAPIClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonResourceGroupsTaggingAPIException : AmazonServiceException
    {
        public AmazonResourceGroupsTaggingAPIException(string message) : base(message) { }

        public AmazonResourceGroupsTaggingAPIException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonResourceGroupsTaggingAPIException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
