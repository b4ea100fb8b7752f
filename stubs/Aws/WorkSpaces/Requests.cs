// Replacement for AWSSDK.WorkSpaces (not served here): requests and responses of the calls the code makes.
using Amazon.Runtime;

namespace Amazon.WorkSpaces.Model
{
    /// <summary>
    /// This class has no WorkspaceName property, unlike the SDK's request, so only the
    /// WorkspaceIds, DirectoryId, UserName and BundleId filters can be set here.
    /// </summary>
    public class DescribeWorkspacesRequest : AmazonWebServiceRequest
    {
        public string BundleId { get; set; }
        public string DirectoryId { get; set; }
        public int? Limit { get; set; }
        public string NextToken { get; set; }
        public string UserName { get; set; }
        public List<string> WorkspaceIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public class DescribeWorkspacesResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<Workspace> Workspaces { get; set; } = AWSConfigs.InitializeCollections ? new List<Workspace>() : null;
    }

    public class DescribeWorkspaceDirectoriesRequest : AmazonWebServiceRequest
    {
        public List<string> DirectoryIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public int? Limit { get; set; }
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceDirectoriesResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceDirectory> Directories { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspaceDirectory>() : null;
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceBundlesRequest : AmazonWebServiceRequest
    {
        public List<string> BundleIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string NextToken { get; set; }
        public string Owner { get; set; }
    }

    public class DescribeWorkspaceBundlesResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceBundle> Bundles { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspaceBundle>() : null;
        public string NextToken { get; set; }
    }

    /// <summary>
    /// This class has no ImageType property, unlike the SDK's request, so owned and shared images
    /// cannot be asked for separately through this stub.
    /// </summary>
    public class DescribeWorkspaceImagesRequest : AmazonWebServiceRequest
    {
        public List<string> ImageIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public int? MaxResults { get; set; }
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceImagesResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceImage> Images { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspaceImage>() : null;
        public string NextToken { get; set; }
    }

    public class DescribeWorkspacesConnectionStatusRequest : AmazonWebServiceRequest
    {
        public string NextToken { get; set; }
        public List<string> WorkspaceIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public class DescribeWorkspacesConnectionStatusResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<WorkspaceConnectionStatus> WorkspacesConnectionStatus { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspaceConnectionStatus>() : null;
    }

    public class ModifyWorkspacePropertiesRequest : AmazonWebServiceRequest
    {
        public string WorkspaceId { get; set; }
        public WorkspaceProperties WorkspaceProperties { get; set; }
    }

    public class ModifyWorkspacePropertiesResponse : AmazonWebServiceResponse
    {
    }

    public class ModifyStreamingPropertiesRequest : AmazonWebServiceRequest
    {
        public string ResourceId { get; set; }
        public StreamingProperties StreamingProperties { get; set; }
    }

    public class ModifyStreamingPropertiesResponse : AmazonWebServiceResponse
    {
    }

    public class TerminateWorkspacesRequest : AmazonWebServiceRequest
    {
        public List<TerminateRequest> TerminateWorkspaceRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<TerminateRequest>() : null;
    }

    public class TerminateWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedWorkspaceChangeRequest>() : null;
    }

    public class StartWorkspacesRequest : AmazonWebServiceRequest
    {
        public List<StartRequest> StartWorkspaceRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<StartRequest>() : null;
    }

    public class StartWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedWorkspaceChangeRequest>() : null;
    }

    public class StopWorkspacesRequest : AmazonWebServiceRequest
    {
        public List<StopRequest> StopWorkspaceRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<StopRequest>() : null;
    }

    public class StopWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedWorkspaceChangeRequest>() : null;
    }

    public class RebootWorkspacesRequest : AmazonWebServiceRequest
    {
        public List<RebootRequest> RebootWorkspaceRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<RebootRequest>() : null;
    }

    public class RebootWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedWorkspaceChangeRequest>() : null;
    }

    public class RebuildWorkspacesRequest : AmazonWebServiceRequest
    {
        public List<RebuildRequest> RebuildWorkspaceRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<RebuildRequest>() : null;
    }

    public class RebuildWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedWorkspaceChangeRequest>() : null;
    }

    public class CreateWorkspacesRequest : AmazonWebServiceRequest
    {
        public List<WorkspaceRequest> Workspaces { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspaceRequest>() : null;
    }

    public class CreateWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedCreateWorkspaceRequest> FailedRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<FailedCreateWorkspaceRequest>() : null;
        public List<Workspace> PendingRequests { get; set; } = AWSConfigs.InitializeCollections ? new List<Workspace>() : null;
    }

    public class MigrateWorkspaceRequest : AmazonWebServiceRequest
    {
        public string BundleId { get; set; }
        public string SourceWorkspaceId { get; set; }
    }

    public class MigrateWorkspaceResponse : AmazonWebServiceResponse
    {
        public string SourceWorkspaceId { get; set; }
        public string TargetWorkspaceId { get; set; }
    }

    public class RestoreWorkspaceRequest : AmazonWebServiceRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class RestoreWorkspaceResponse : AmazonWebServiceResponse
    {
    }

    public class DescribeConnectionAliasesRequest : AmazonWebServiceRequest
    {
        public List<string> AliasIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public int? Limit { get; set; }
        public string NextToken { get; set; }
        public string ResourceId { get; set; }
    }

    public class DescribeConnectionAliasesResponse : AmazonWebServiceResponse
    {
        public List<ConnectionAlias> ConnectionAliases { get; set; } = AWSConfigs.InitializeCollections ? new List<ConnectionAlias>() : null;
        public string NextToken { get; set; }
    }

    public class CreateWorkspaceBundleRequest : AmazonWebServiceRequest
    {
        public string BundleDescription { get; set; }
        public string BundleName { get; set; }
        public ComputeType ComputeType { get; set; }
        public string ImageId { get; set; }
        public RootStorage RootStorage { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
        public UserStorage UserStorage { get; set; }
    }

    public class CreateWorkspaceBundleResponse : AmazonWebServiceResponse
    {
        public WorkspaceBundle WorkspaceBundle { get; set; }
    }

    public class UpdateWorkspaceBundleRequest : AmazonWebServiceRequest
    {
        public string BundleId { get; set; }
        public string ImageId { get; set; }
    }

    public class UpdateWorkspaceBundleResponse : AmazonWebServiceResponse
    {
    }

    public class CopyWorkspaceImageRequest : AmazonWebServiceRequest
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string SourceImageId { get; set; }
        public string SourceRegion { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
    }

    public class CopyWorkspaceImageResponse : AmazonWebServiceResponse
    {
        public string ImageId { get; set; }
    }

    public class CreateWorkspaceImageRequest : AmazonWebServiceRequest
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
        public string WorkspaceId { get; set; }
    }

    public class CreateWorkspaceImageResponse : AmazonWebServiceResponse
    {
        public DateTime? Created { get; set; }
        public string Description { get; set; }
        public string ImageId { get; set; }
        public string Name { get; set; }
        public OperatingSystem OperatingSystem { get; set; }
        public string OwnerAccountId { get; set; }
        public WorkspaceImageRequiredTenancy RequiredTenancy { get; set; }
        public WorkspaceImageState State { get; set; }
    }

    public class CreateUpdatedWorkspaceImageRequest : AmazonWebServiceRequest
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string SourceImageId { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
    }

    public class CreateUpdatedWorkspaceImageResponse : AmazonWebServiceResponse
    {
        public string ImageId { get; set; }
    }

    public class DescribeWorkspacesPoolsRequest : AmazonWebServiceRequest
    {
        public int? Limit { get; set; }
        public string NextToken { get; set; }
        public List<string> PoolIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public class DescribeWorkspacesPoolsResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<WorkspacesPool> WorkspacesPools { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspacesPool>() : null;
    }

    public class DescribeWorkspacesPoolSessionsRequest : AmazonWebServiceRequest
    {
        public int? Limit { get; set; }
        public string NextToken { get; set; }
        public string PoolId { get; set; }
        public string UserId { get; set; }
    }

    public class DescribeWorkspacesPoolSessionsResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<WorkspacesPoolSession> Sessions { get; set; } = AWSConfigs.InitializeCollections ? new List<WorkspacesPoolSession>() : null;
    }

    public class CreateTagsRequest : AmazonWebServiceRequest
    {
        public string ResourceId { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
    }

    public class CreateTagsResponse : AmazonWebServiceResponse
    {
    }

    public class DeleteTagsRequest : AmazonWebServiceRequest
    {
        public string ResourceId { get; set; }
        public List<string> TagKeys { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public class DeleteTagsResponse : AmazonWebServiceResponse
    {
    }

    public class DescribeTagsRequest : AmazonWebServiceRequest
    {
        public string ResourceId { get; set; }
    }

    public class DescribeTagsResponse : AmazonWebServiceResponse
    {
        public List<Tag> TagList { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
    }

    /// <summary>
    /// Each exception type in this file has only the message constructor and the five-argument one.
    /// The SDK's exception types also have constructors that take an inner exception.
    /// </summary>
    public class ResourceNotFoundException : AmazonWorkSpacesException
    {
        public ResourceNotFoundException(string message) : base(message) { }

        public ResourceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }

        public string ResourceId { get; set; }
    }

    public class InvalidParameterValuesException : AmazonWorkSpacesException
    {
        public InvalidParameterValuesException(string message) : base(message) { }

        public InvalidParameterValuesException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidResourceStateException : AmazonWorkSpacesException
    {
        public InvalidResourceStateException(string message) : base(message) { }

        public InvalidResourceStateException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ValidationException : AmazonWorkSpacesException
    {
        public ValidationException(string message) : base(message) { }

        public ValidationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ResourceAlreadyExistsException : AmazonWorkSpacesException
    {
        public ResourceAlreadyExistsException(string message) : base(message) { }

        public ResourceAlreadyExistsException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
