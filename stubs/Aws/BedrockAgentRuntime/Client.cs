// Replacement for AWSSDK.BedrockAgentRuntime (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.BedrockAgentRuntime
{
    public partial interface IAmazonBedrockAgentRuntime : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonBedrockAgentRuntimeConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonBedrockAgentRuntimeClient(awsCredentials, (AmazonBedrockAgentRuntimeConfig)clientConfig);
    }

    public partial class AmazonBedrockAgentRuntimeConfig : ClientConfig
    {
        public AmazonBedrockAgentRuntimeConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "bedrock-agent-runtime";
        }

        public override string ServiceVersion => "2023-07-26";

        public override string UserAgent => "aws-standin/BedrockAgentRuntime";

        public override string RegionEndpointServiceName => "bedrock-agent-runtime";

        /// <summary>
        /// This ignores parameters and takes the endpoint from StandInDefaults, whereas the SDK's
        /// config resolves it from the region and the service's endpoint rules.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "bedrock-agent-runtime");
    }

    public partial class AmazonBedrockAgentRuntimeClient : StandInClient, IAmazonBedrockAgentRuntime
    {
        /// <summary>
        /// Constructors without credentials pass null, where the SDK's client looks them up through
        /// its default credential chain.
        /// </summary>
        public AmazonBedrockAgentRuntimeClient() : this(null, new AmazonBedrockAgentRuntimeConfig()) { }

        public AmazonBedrockAgentRuntimeClient(Amazon.RegionEndpoint region) : this(null, new AmazonBedrockAgentRuntimeConfig { RegionEndpoint = region }) { }

        public AmazonBedrockAgentRuntimeClient(AmazonBedrockAgentRuntimeConfig config) : this(null, config) { }

        public AmazonBedrockAgentRuntimeClient(AWSCredentials credentials) : this(credentials, new AmazonBedrockAgentRuntimeConfig()) { }

        public AmazonBedrockAgentRuntimeClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonBedrockAgentRuntimeConfig { RegionEndpoint = region }) { }

        public AmazonBedrockAgentRuntimeClient(AWSCredentials credentials, AmazonBedrockAgentRuntimeConfig config) : base(credentials, config) { }

        public AmazonBedrockAgentRuntimeClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonBedrockAgentRuntimeException : AmazonServiceException
    {
        public AmazonBedrockAgentRuntimeException(string message) : base(message) { }

        public AmazonBedrockAgentRuntimeException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonBedrockAgentRuntimeException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
