// Replacement for AWSSDK.CloudWatchLogs (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.CloudWatchLogs
{
    public partial interface IAmazonCloudWatchLogs : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonCloudWatchLogsConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonCloudWatchLogsClient(awsCredentials, (AmazonCloudWatchLogsConfig)clientConfig);
    }

    public partial class AmazonCloudWatchLogsConfig : ClientConfig
    {
        public AmazonCloudWatchLogsConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "logs";
        }

        public override string ServiceVersion => "2014-03-28";

        /// <summary>
        /// The user agent here is a fixed string; the SDK config builds its user agent from the SDK
        /// and runtime in use.
        /// </summary>
        public override string UserAgent => "aws-standin/CloudWatchLogs";

        public override string RegionEndpointServiceName => "logs";

        /// <summary>
        /// Endpoints for every operation come from StandInDefaults for the logs service, not from
        /// the SDK's endpoint rule set.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "logs");
    }

    public partial class AmazonCloudWatchLogsClient : StandInClient, IAmazonCloudWatchLogs
    {
        public AmazonCloudWatchLogsClient() : this(null, new AmazonCloudWatchLogsConfig()) { }

        public AmazonCloudWatchLogsClient(Amazon.RegionEndpoint region) : this(null, new AmazonCloudWatchLogsConfig { RegionEndpoint = region }) { }

        public AmazonCloudWatchLogsClient(AmazonCloudWatchLogsConfig config) : this(null, config) { }

        public AmazonCloudWatchLogsClient(AWSCredentials credentials) : this(credentials, new AmazonCloudWatchLogsConfig()) { }

        public AmazonCloudWatchLogsClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonCloudWatchLogsConfig { RegionEndpoint = region }) { }

        public AmazonCloudWatchLogsClient(AWSCredentials credentials, AmazonCloudWatchLogsConfig config) : base(credentials, config) { }

        public AmazonCloudWatchLogsClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonCloudWatchLogsException : AmazonServiceException
    {
        public AmazonCloudWatchLogsException(string message) : base(message) { }

        public AmazonCloudWatchLogsException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonCloudWatchLogsException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
