// Replacement for AWSSDK.ResourceGroupsTaggingAPI (not served here): GetResources' request, response, model types and exceptions.
using Amazon.Runtime;

namespace Amazon.ResourceGroupsTaggingAPI.Model
{
    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class TagFilter
    {
        public string Key { get; set; }
        public List<string> Values { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public class ResourceTagMapping
    {
        public string ResourceARN { get; set; }
        public List<Tag> Tags { get; set; } = AWSConfigs.InitializeCollections ? new List<Tag>() : null;
    }

    /// <summary>
    /// This stub lacks the SDK request's TagsPerPage, IncludeComplianceDetails and
    /// ExcludeCompliantResources, so tags are never paged separately and no compliance details come
    /// back.
    /// </summary>
    public class GetResourcesRequest : AmazonWebServiceRequest
    {
        public string PaginationToken { get; set; }
        public List<string> ResourceARNList { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public int? ResourcesPerPage { get; set; }
        public List<string> ResourceTypeFilters { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public List<TagFilter> TagFilters { get; set; } = AWSConfigs.InitializeCollections ? new List<TagFilter>() : null;
    }

    public class GetResourcesResponse : AmazonWebServiceResponse
    {
        public string PaginationToken { get; set; }
        public List<ResourceTagMapping> ResourceTagMappingList { get; set; } = AWSConfigs.InitializeCollections ? new List<ResourceTagMapping>() : null;
    }

    public class InvalidParameterException : AmazonResourceGroupsTaggingAPIException
    {
        public InvalidParameterException(string message) : base(message) { }

        public InvalidParameterException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class PaginationTokenExpiredException : AmazonResourceGroupsTaggingAPIException
    {
        public PaginationTokenExpiredException(string message) : base(message) { }

        public PaginationTokenExpiredException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
