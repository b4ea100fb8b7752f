// Replacement for AWSSDK.SecretsManager (not served here): GetSecretValue's request, response and exceptions, and the stand-in's secrets.
using Amazon.Runtime;
using Amazon.SecretsManager.Model;

namespace Amazon.SecretsManager.Model
{
    public class GetSecretValueRequest : AmazonWebServiceRequest
    {
        public string SecretId { get; set; }
        public string VersionId { get; set; }
        public string VersionStage { get; set; }
    }

    public class GetSecretValueResponse : AmazonWebServiceResponse
    {
        public string ARN { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string Name { get; set; }
        public string SecretString { get; set; }
        public string VersionId { get; set; }
        public List<string> VersionStages { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public class ResourceNotFoundException : AmazonSecretsManagerException
    {
        public ResourceNotFoundException(string message) : base(message) { }

        public ResourceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}

namespace AwsStandIn
{
    /// <summary>A secret as the stand-in keeps it: its name, string value and when it was made.</summary>
    public class StandInSecret
    {
        public string Name { get; set; }
        public string SecretString { get; set; }
        public string VersionId { get; set; }
        public DateTime? CreatedDate { get; set; }
    }

    public partial class RegionState
    {
        public List<StandInSecret> Secrets { get; set; } = new();
    }
}

namespace Amazon.SecretsManager
{
    using AwsStandIn;

    public partial interface IAmazonSecretsManager
    {
        Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonSecretsManagerClient
    {
        /// <summary>
        /// GetSecretValue by name or ARN; only the current version (AWSCURRENT) is kept, so another
        /// stage or version id is not found, as for a secret that does not exist.
        /// </summary>
        public Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request, CancellationToken cancellationToken = default) =>
            Call(r =>
            {
                var id = request.SecretId;
                var secret = r.Secrets.FirstOrDefault(s => s.Name == id || Arn("secretsmanager", "secret:" + s.Name) == id);
                var versionId = secret?.VersionId ?? "00000000-0000-0000-0000-000000000001";
                if (secret == null || request.VersionStage != null && request.VersionStage != "AWSCURRENT" ||
                    request.VersionId != null && request.VersionId != versionId)
                    throw StandInErrors.Make<ResourceNotFoundException>("Secrets Manager can't find the specified secret.", "ResourceNotFoundException");
                return new GetSecretValueResponse
                {
                    ARN = Arn("secretsmanager", "secret:" + secret.Name),
                    Name = secret.Name,
                    SecretString = secret.SecretString,
                    VersionId = versionId,
                    VersionStages = new List<string> { "AWSCURRENT" },
                    CreatedDate = secret.CreatedDate ?? DateTime.UtcNow,
                };
            }, cancellationToken);
    }
}
