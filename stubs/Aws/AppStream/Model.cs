// Replacement for AWSSDK.AppStream (not served here): the model types, requests, responses and exceptions the code uses.
using Amazon.Runtime;

namespace Amazon.AppStream.Model
{
    public class ComputeCapacity
    {
        public int? DesiredInstances { get; set; }
    }

    public class ComputeCapacityStatus
    {
        public int? Available { get; set; }
        public int? Desired { get; set; }
        public int? InUse { get; set; }
        public int? Running { get; set; }
    }

    public class DomainJoinInfo
    {
        public string DirectoryName { get; set; }
        public string OrganizationalUnitDistinguishedName { get; set; }
    }

    public class VpcConfig
    {
        public List<string> SecurityGroupIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public List<string> SubnetIds { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    /// <summary>
    /// This stub's Fleet carries only some of the SDK type's properties; the SDK also has
    /// properties such as FleetErrors and StreamView, which code built against this stub cannot
    /// read.
    /// </summary>
    public class Fleet
    {
        public string Arn { get; set; }
        public ComputeCapacityStatus ComputeCapacityStatus { get; set; }
        public DateTime? CreatedTime { get; set; }
        public string Description { get; set; }
        public int? DisconnectTimeoutInSeconds { get; set; }
        public string DisplayName { get; set; }
        public DomainJoinInfo DomainJoinInfo { get; set; }
        public bool? EnableDefaultInternetAccess { get; set; }
        public FleetType FleetType { get; set; }
        public string IamRoleArn { get; set; }
        public int? IdleDisconnectTimeoutInSeconds { get; set; }
        public string ImageArn { get; set; }
        public string ImageName { get; set; }
        public string InstanceType { get; set; }
        public int? MaxConcurrentSessions { get; set; }
        public int? MaxUserDurationInSeconds { get; set; }
        public string Name { get; set; }
        public PlatformType Platform { get; set; }
        public FleetState State { get; set; }
        public VpcConfig VpcConfig { get; set; }
    }

    public class Stack
    {
        public string Arn { get; set; }
        public DateTime? CreatedTime { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
    }

    public class Session
    {
        public AuthenticationType AuthenticationType { get; set; }
        public SessionConnectionState ConnectionState { get; set; }
        public string FleetName { get; set; }
        public string Id { get; set; }
        public string InstanceId { get; set; }
        public DateTime? MaxExpirationTime { get; set; }
        public string StackName { get; set; }
        public DateTime? StartTime { get; set; }
        public SessionState State { get; set; }
        public string UserId { get; set; }
    }

    public class Image
    {
        public string Arn { get; set; }
        public DateTime? CreatedTime { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public PlatformType Platform { get; set; }
        public ImageState State { get; set; }
        public VisibilityType Visibility { get; set; }
    }

    public class DescribeFleetsRequest : AmazonWebServiceRequest
    {
        public List<string> Names { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string NextToken { get; set; }
    }

    public class DescribeFleetsResponse : AmazonWebServiceResponse
    {
        public List<Fleet> Fleets { get; set; } = AWSConfigs.InitializeCollections ? new List<Fleet>() : null;
        public string NextToken { get; set; }
    }

    public class DescribeStacksRequest : AmazonWebServiceRequest
    {
        public List<string> Names { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string NextToken { get; set; }
    }

    public class DescribeStacksResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<Stack> Stacks { get; set; } = AWSConfigs.InitializeCollections ? new List<Stack>() : null;
    }

    public class DescribeSessionsRequest : AmazonWebServiceRequest
    {
        public string FleetName { get; set; }
        public int? Limit { get; set; }
        public string NextToken { get; set; }
        public string StackName { get; set; }
        public string UserId { get; set; }
    }

    public class DescribeSessionsResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<Session> Sessions { get; set; } = AWSConfigs.InitializeCollections ? new List<Session>() : null;
    }

    public class DescribeImagesRequest : AmazonWebServiceRequest
    {
        public List<string> Arns { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public int? MaxResults { get; set; }
        public List<string> Names { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string NextToken { get; set; }
        public VisibilityType Type { get; set; }
    }

    public class DescribeImagesResponse : AmazonWebServiceResponse
    {
        public List<Image> Images { get; set; } = AWSConfigs.InitializeCollections ? new List<Image>() : null;
        public string NextToken { get; set; }
    }

    public class StartFleetRequest : AmazonWebServiceRequest
    {
        public string Name { get; set; }
    }

    public class StartFleetResponse : AmazonWebServiceResponse
    {
    }

    public class StopFleetRequest : AmazonWebServiceRequest
    {
        public string Name { get; set; }
    }

    public class StopFleetResponse : AmazonWebServiceResponse
    {
    }

    /// <summary>
    /// This stub's request lacks SDK members such as AttributesToDelete, Platform and
    /// MaxConcurrentSessions, so an update built against it cannot clear fleet attributes or change
    /// those settings.
    /// </summary>
    public class UpdateFleetRequest : AmazonWebServiceRequest
    {
        public ComputeCapacity ComputeCapacity { get; set; }
        public string Description { get; set; }
        public int? DisconnectTimeoutInSeconds { get; set; }
        public string DisplayName { get; set; }
        public DomainJoinInfo DomainJoinInfo { get; set; }
        public bool? EnableDefaultInternetAccess { get; set; }
        public string IamRoleArn { get; set; }
        public int? IdleDisconnectTimeoutInSeconds { get; set; }
        public string ImageArn { get; set; }
        public string ImageName { get; set; }
        public string InstanceType { get; set; }
        public int? MaxUserDurationInSeconds { get; set; }
        public string Name { get; set; }
        public VpcConfig VpcConfig { get; set; }
    }

    public class UpdateFleetResponse : AmazonWebServiceResponse
    {
        public Fleet Fleet { get; set; }
    }

    public class ExpireSessionRequest : AmazonWebServiceRequest
    {
        public string SessionId { get; set; }
    }

    public class ExpireSessionResponse : AmazonWebServiceResponse
    {
    }

    public class ListAssociatedStacksRequest : AmazonWebServiceRequest
    {
        public string FleetName { get; set; }
        public string NextToken { get; set; }
    }

    public class ListAssociatedStacksResponse : AmazonWebServiceResponse
    {
        public List<string> Names { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string NextToken { get; set; }
    }

    /// <summary>
    /// This stub has only the message-only and full error-detail constructors, whereas the SDK's
    /// AppStream exceptions also have constructors that take an inner exception.
    /// </summary>
    public class ResourceNotFoundException : AmazonAppStreamException
    {
        public ResourceNotFoundException(string message) : base(message) { }

        public ResourceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidParameterCombinationException : AmazonAppStreamException
    {
        public InvalidParameterCombinationException(string message) : base(message) { }

        public InvalidParameterCombinationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ConcurrentModificationException : AmazonAppStreamException
    {
        public ConcurrentModificationException(string message) : base(message) { }

        public ConcurrentModificationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
