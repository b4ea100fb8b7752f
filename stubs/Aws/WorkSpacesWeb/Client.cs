// Replacement for AWSSDK.WorkSpacesWeb (not served here): interface, client, config and base exception; the client talks to the in-memory AWS stand-in (AwsStandIn).
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using AwsStandIn;

namespace Amazon.WorkSpacesWeb
{
    public partial interface IAmazonWorkSpacesWeb : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonWorkSpacesWebConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials awsCredentials, ClientConfig clientConfig) =>
            new AmazonWorkSpacesWebClient(awsCredentials, (AmazonWorkSpacesWebConfig)clientConfig);
    }

    public partial class AmazonWorkSpacesWebConfig : ClientConfig
    {
        public AmazonWorkSpacesWebConfig() : base(StandInDefaults.Provider)
        {
            AuthenticationServiceName = "workspaces-web";
        }

        public override string ServiceVersion => "2020-07-08";

        /// <summary>
        /// The SDK builds its own user agent string; this stub always reports this fixed value.
        /// </summary>
        public override string UserAgent => "aws-standin/WorkSpacesWeb";

        public override string RegionEndpointServiceName => "workspaces-web";

        /// <summary>
        /// The SDK resolves the endpoint from its rule set for the configured region and options;
        /// here every operation gets whatever StandInDefaults.Endpoint returns for workspaces-web.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            StandInDefaults.Endpoint(this, "workspaces-web");
    }

    public partial class AmazonWorkSpacesWebClient : StandInClient, IAmazonWorkSpacesWeb
    {
        public AmazonWorkSpacesWebClient() : this(null, new AmazonWorkSpacesWebConfig()) { }

        public AmazonWorkSpacesWebClient(Amazon.RegionEndpoint region) : this(null, new AmazonWorkSpacesWebConfig { RegionEndpoint = region }) { }

        public AmazonWorkSpacesWebClient(AmazonWorkSpacesWebConfig config) : this(null, config) { }

        public AmazonWorkSpacesWebClient(AWSCredentials credentials) : this(credentials, new AmazonWorkSpacesWebConfig()) { }

        public AmazonWorkSpacesWebClient(AWSCredentials credentials, Amazon.RegionEndpoint region) : this(credentials, new AmazonWorkSpacesWebConfig { RegionEndpoint = region }) { }

        public AmazonWorkSpacesWebClient(AWSCredentials credentials, AmazonWorkSpacesWebConfig config) : base(credentials, config) { }

        public AmazonWorkSpacesWebClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region)
            : this(new BasicAWSCredentials(awsAccessKeyId, awsSecretAccessKey), region) { }
    }

    public partial class AmazonWorkSpacesWebException : AmazonServiceException
    {
        public AmazonWorkSpacesWebException(string message) : base(message) { }

        public AmazonWorkSpacesWebException(string message, Exception innerException) : base(message, innerException) { }

        public AmazonWorkSpacesWebException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
