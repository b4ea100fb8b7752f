// Replacement for AWSSDK.BedrockRuntime (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.BedrockRuntime
{
    public partial interface IAmazonBedrockRuntime : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonBedrockRuntimeConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonBedrockRuntimeClient(awsCredentials, (AmazonBedrockRuntimeConfig)clientConfig);
    }

    public partial class AmazonBedrockRuntimeConfig : ClientConfig
    {
        public AmazonBedrockRuntimeConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "bedrock-runtime";
        }

        public override string ServiceVersion => "2023-09-30";

        public override string UserAgent => "aws-standin/BedrockRuntime";

        public override string RegionEndpointServiceName => "bedrock-runtime";

        /// <summary>
        /// This ignores parameters and asks StandInDefaults for the endpoint, whereas the SDK's
        /// config derives it from the region and the service's endpoint rules.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "bedrock-runtime");
    }

    public partial class AmazonBedrockRuntimeClient : StandInClient, IAmazonBedrockRuntime
    {
        /// <summary>
        /// Constructors without credentials pass null, where the SDK's client resolves them from
        /// its default credential chain.
        /// </summary>
        public AmazonBedrockRuntimeClient() : this(null, new AmazonBedrockRuntimeConfig()) { }

        public AmazonBedrockRuntimeClient(Amazon.RegionEndpoint region) : this(null, new AmazonBedrockRuntimeConfig { RegionEndpoint = region }) { }

        public AmazonBedrockRuntimeClient(AmazonBedrockRuntimeConfig config) : this(null, config) { }

        public AmazonBedrockRuntimeClient(AWSCredentials credentials) : this(credentials, new AmazonBedrockRuntimeConfig()) { }

        public AmazonBedrockRuntimeClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonBedrockRuntimeConfig { RegionEndpoint = region }) { }

        public AmazonBedrockRuntimeClient(AWSCredentials credentials, AmazonBedrockRuntimeConfig config) : base(credentials, config) { }

        public AmazonBedrockRuntimeClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonBedrockRuntimeException : AmazonServiceException
    {
        public AmazonBedrockRuntimeException(string message) : base(message) { }

        public AmazonBedrockRuntimeException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonBedrockRuntimeException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
