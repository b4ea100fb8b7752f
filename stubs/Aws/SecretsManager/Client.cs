// Replacement for AWSSDK.SecretsManager (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.SecretsManager
{
    public partial interface IAmazonSecretsManager : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonSecretsManagerConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonSecretsManagerClient(awsCredentials, (AmazonSecretsManagerConfig)clientConfig);
    }

    public partial class AmazonSecretsManagerConfig : ClientConfig
    {
        public AmazonSecretsManagerConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "secretsmanager";
        }

        public override string ServiceVersion => "2017-10-17";

        /// <summary>
        /// This is a fixed string here, whereas the SDK's config builds its user agent from the
        /// service name and the SDK version.
        /// </summary>
        public override string UserAgent => "aws-standin/SecretsManager";

        public override string RegionEndpointServiceName => "secretsmanager";

        /// <summary>
        /// The parameters are ignored and StandInDefaults.Endpoint decides the endpoint, whereas
        /// the SDK resolves it through the service's endpoint rules.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "secretsmanager");
    }

    public partial class AmazonSecretsManagerClient : StandInClient, IAmazonSecretsManager
    {
        public AmazonSecretsManagerClient() : this(null, new AmazonSecretsManagerConfig()) { }

        public AmazonSecretsManagerClient(Amazon.RegionEndpoint region) : this(null, new AmazonSecretsManagerConfig { RegionEndpoint = region }) { }

        public AmazonSecretsManagerClient(AmazonSecretsManagerConfig config) : this(null, config) { }

        public AmazonSecretsManagerClient(AWSCredentials credentials) : this(credentials, new AmazonSecretsManagerConfig()) { }

        public AmazonSecretsManagerClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonSecretsManagerConfig { RegionEndpoint = region }) { }

        public AmazonSecretsManagerClient(AWSCredentials credentials, AmazonSecretsManagerConfig config) : base(credentials, config) { }

        public AmazonSecretsManagerClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonSecretsManagerException : AmazonServiceException
    {
        public AmazonSecretsManagerException(string message) : base(message) { }

        public AmazonSecretsManagerException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonSecretsManagerException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
