// Replacement for AWSSDK.CloudWatch (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.CloudWatch
{
    public partial interface IAmazonCloudWatch : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonCloudWatchConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonCloudWatchClient(awsCredentials, (AmazonCloudWatchConfig)clientConfig);
    }

    public partial class AmazonCloudWatchConfig : ClientConfig
    {
        public AmazonCloudWatchConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "monitoring";
        }

        public override string ServiceVersion => "2010-08-01";

        public override string UserAgent => "aws-standin/CloudWatch";

        public override string RegionEndpointServiceName => "monitoring";

        /// <summary>
        /// This ignores parameters and takes the endpoint from StandInDefaults, whereas the SDK's
        /// config resolves it from the region and CloudWatch's endpoint rules.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "monitoring");
    }

    public partial class AmazonCloudWatchClient : StandInClient, IAmazonCloudWatch
    {
        /// <summary>
        /// Constructors without credentials pass null, where the SDK's client looks them up through
        /// its default credential chain.
        /// </summary>
        public AmazonCloudWatchClient() : this(null, new AmazonCloudWatchConfig()) { }

        public AmazonCloudWatchClient(Amazon.RegionEndpoint region) : this(null, new AmazonCloudWatchConfig { RegionEndpoint = region }) { }

        public AmazonCloudWatchClient(AmazonCloudWatchConfig config) : this(null, config) { }

        public AmazonCloudWatchClient(AWSCredentials credentials) : this(credentials, new AmazonCloudWatchConfig()) { }

        public AmazonCloudWatchClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonCloudWatchConfig { RegionEndpoint = region }) { }

        public AmazonCloudWatchClient(AWSCredentials credentials, AmazonCloudWatchConfig config) : base(credentials, config) { }

        public AmazonCloudWatchClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonCloudWatchException : AmazonServiceException
    {
        public AmazonCloudWatchException(string message) : base(message) { }

        public AmazonCloudWatchException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonCloudWatchException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
