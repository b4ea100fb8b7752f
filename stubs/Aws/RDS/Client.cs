// Replacement for AWSSDK.RDS (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.RDS
{
    public partial interface IAmazonRDS : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonRDSConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonRDSClient(awsCredentials, (AmazonRDSConfig)clientConfig);
    }

    public partial class AmazonRDSConfig : ClientConfig
    {
        public AmazonRDSConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "rds";
        }

        public override string ServiceVersion => "2014-10-31";

        /// <summary>
        /// This is a fixed string, whereas the SDK's config builds its user agent from the SDK
        /// version and the runtime.
        /// </summary>
        public override string UserAgent => "aws-standin/RDS";

        public override string RegionEndpointServiceName => "rds";

        /// <summary>
        /// The parameters are ignored and the endpoint comes from StandInDefaults for the service
        /// name, whereas the SDK resolves it through its endpoint rules from the region and
        /// settings.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "rds");
    }

    public partial class AmazonRDSClient : StandInClient, IAmazonRDS
    {
        public AmazonRDSClient() : this(null, new AmazonRDSConfig()) { }

        public AmazonRDSClient(Amazon.RegionEndpoint region) : this(null, new AmazonRDSConfig { RegionEndpoint = region }) { }

        public AmazonRDSClient(AmazonRDSConfig config) : this(null, config) { }

        public AmazonRDSClient(AWSCredentials credentials) : this(credentials, new AmazonRDSConfig()) { }

        public AmazonRDSClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonRDSConfig { RegionEndpoint = region }) { }

        public AmazonRDSClient(AWSCredentials credentials, AmazonRDSConfig config) : base(credentials, config) { }

        public AmazonRDSClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonRDSException : AmazonServiceException
    {
        public AmazonRDSException(string message) : base(message) { }

        public AmazonRDSException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonRDSException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
