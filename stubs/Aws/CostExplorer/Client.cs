// Replacement for AWSSDK.CostExplorer (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.CostExplorer
{
    public partial interface IAmazonCostExplorer : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonCostExplorerConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonCostExplorerClient(awsCredentials, (AmazonCostExplorerConfig)clientConfig);
    }

    public partial class AmazonCostExplorerConfig : ClientConfig
    {
        public AmazonCostExplorerConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "ce";
        }

        public override string ServiceVersion => "2017-10-25";

        public override string UserAgent => "aws-standin/CostExplorer";

        public override string RegionEndpointServiceName => "ce";

        /// <summary>
        /// The endpoint comes from StandInDefaults rather than from the SDK's endpoint rules for
        /// Cost Explorer, and the user agent above is a fixed string.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "ce");
    }

    public partial class AmazonCostExplorerClient : StandInClient, IAmazonCostExplorer
    {
        public AmazonCostExplorerClient() : this(null, new AmazonCostExplorerConfig()) { }

        public AmazonCostExplorerClient(Amazon.RegionEndpoint region) : this(null, new AmazonCostExplorerConfig { RegionEndpoint = region }) { }

        public AmazonCostExplorerClient(AmazonCostExplorerConfig config) : this(null, config) { }

        public AmazonCostExplorerClient(AWSCredentials credentials) : this(credentials, new AmazonCostExplorerConfig()) { }

        public AmazonCostExplorerClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonCostExplorerConfig { RegionEndpoint = region }) { }

        public AmazonCostExplorerClient(AWSCredentials credentials, AmazonCostExplorerConfig config) : base(credentials, config) { }

        public AmazonCostExplorerClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonCostExplorerException : AmazonServiceException
    {
        public AmazonCostExplorerException(string message) : base(message) { }

        public AmazonCostExplorerException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonCostExplorerException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
