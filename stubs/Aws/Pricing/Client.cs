// Replacement for AWSSDK.Pricing (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.Pricing
{
    public partial interface IAmazonPricing : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonPricingConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonPricingClient(awsCredentials, (AmazonPricingConfig)clientConfig);
    }

    public partial class AmazonPricingConfig : ClientConfig
    {
        public AmazonPricingConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "pricing";
        }

        public override string ServiceVersion => "2017-10-15";

        /// <summary>
        /// This is a fixed string, whereas the SDK's config builds its user agent from the SDK
        /// version and the runtime.
        /// </summary>
        public override string UserAgent => "aws-standin/Pricing";

        public override string RegionEndpointServiceName => "api.pricing";

        /// <summary>
        /// The parameters are ignored and the endpoint comes from StandInDefaults for the service
        /// name, whereas the SDK resolves it through its endpoint rules from the region and
        /// settings.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "api.pricing");
    }

    public partial class AmazonPricingClient : StandInClient, IAmazonPricing
    {
        public AmazonPricingClient() : this(null, new AmazonPricingConfig()) { }

        public AmazonPricingClient(Amazon.RegionEndpoint region) : this(null, new AmazonPricingConfig { RegionEndpoint = region }) { }

        public AmazonPricingClient(AmazonPricingConfig config) : this(null, config) { }

        public AmazonPricingClient(AWSCredentials credentials) : this(credentials, new AmazonPricingConfig()) { }

        public AmazonPricingClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonPricingConfig { RegionEndpoint = region }) { }

        public AmazonPricingClient(AWSCredentials credentials, AmazonPricingConfig config) : base(credentials, config) { }

        public AmazonPricingClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonPricingException : AmazonServiceException
    {
        public AmazonPricingException(string message) : base(message) { }

        public AmazonPricingException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonPricingException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
