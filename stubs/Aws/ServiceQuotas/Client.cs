// Replacement for AWSSDK.ServiceQuotas (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.ServiceQuotas
{
    public partial interface IAmazonServiceQuotas : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonServiceQuotasConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonServiceQuotasClient(awsCredentials, (AmazonServiceQuotasConfig)clientConfig);
    }

    public partial class AmazonServiceQuotasConfig : ClientConfig
    {
        public AmazonServiceQuotasConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "servicequotas";
        }

        public override string ServiceVersion => "2019-06-24";

        public override string UserAgent => "aws-standin/ServiceQuotas";

        public override string RegionEndpointServiceName => "servicequotas";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "servicequotas");
    }

    public partial class AmazonServiceQuotasClient : StandInClient, IAmazonServiceQuotas
    {
        public AmazonServiceQuotasClient() : this(null, new AmazonServiceQuotasConfig()) { }

        public AmazonServiceQuotasClient(Amazon.RegionEndpoint region) : this(null, new AmazonServiceQuotasConfig { RegionEndpoint = region }) { }

        public AmazonServiceQuotasClient(AmazonServiceQuotasConfig config) : this(null, config) { }

        public AmazonServiceQuotasClient(AWSCredentials credentials) : this(credentials, new AmazonServiceQuotasConfig()) { }

        public AmazonServiceQuotasClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonServiceQuotasConfig { RegionEndpoint = region }) { }

        public AmazonServiceQuotasClient(AWSCredentials credentials, AmazonServiceQuotasConfig config) : base(credentials, config) { }

        public AmazonServiceQuotasClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonServiceQuotasException : AmazonServiceException
    {
        public AmazonServiceQuotasException(string message) : base(message) { }

        public AmazonServiceQuotasException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonServiceQuotasException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
