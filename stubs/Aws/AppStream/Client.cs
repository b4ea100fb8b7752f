// Replacement for AWSSDK.AppStream (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.AppStream
{
    public partial interface IAmazonAppStream : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonAppStreamConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonAppStreamClient(awsCredentials, (AmazonAppStreamConfig)clientConfig);
    }

    public partial class AmazonAppStreamConfig : ClientConfig
    {
        public AmazonAppStreamConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "appstream2";
        }

        public override string ServiceVersion => "2016-12-01";

        /// <summary>
        /// This stub returns a fixed string, whereas the SDK builds the user agent from the SDK
        /// name, version and runtime.
        /// </summary>
        public override string UserAgent => "aws-standin/AppStream";

        public override string RegionEndpointServiceName => "appstream2";

        /// <summary>
        /// The parameters argument is ignored and the endpoint always comes from
        /// StandInDefaults.Endpoint for appstream2, whereas the SDK resolves it from these
        /// parameters through its endpoint rules.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "appstream2");
    }

    public partial class AmazonAppStreamClient : StandInClient, IAmazonAppStream
    {
        public AmazonAppStreamClient() : this(null, new AmazonAppStreamConfig()) { }

        public AmazonAppStreamClient(Amazon.RegionEndpoint region) : this(null, new AmazonAppStreamConfig { RegionEndpoint = region }) { }

        public AmazonAppStreamClient(AmazonAppStreamConfig config) : this(null, config) { }

        public AmazonAppStreamClient(AWSCredentials credentials) : this(credentials, new AmazonAppStreamConfig()) { }

        public AmazonAppStreamClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonAppStreamConfig { RegionEndpoint = region }) { }

        public AmazonAppStreamClient(AWSCredentials credentials, AmazonAppStreamConfig config) : base(credentials, config) { }

        public AmazonAppStreamClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonAppStreamException : AmazonServiceException
    {
        public AmazonAppStreamException(string message) : base(message) { }

        public AmazonAppStreamException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonAppStreamException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
