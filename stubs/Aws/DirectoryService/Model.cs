// Replacement for AWSSDK.DirectoryService (not served here): the request, response and exceptions of the one call the code makes.
using Amazon.Runtime;

namespace Amazon.DirectoryService.Model
{
    public class CreateAliasRequest : AmazonWebServiceRequest
    {
        public string Alias { get; set; }
        public string DirectoryId { get; set; }
    }

    public class CreateAliasResponse : AmazonWebServiceResponse
    {
        public string Alias { get; set; }
        public string DirectoryId { get; set; }
    }

    /// <summary>A directory as the stand-in keeps it (the SDK's DirectoryDescription, trimmed to what is used).</summary>
    public class DirectoryDescription
    {
        public string AccessUrl { get; set; }
        public string Alias { get; set; }
        public string DirectoryId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Unlike the SDK's exceptions, this one and its siblings here have no constructor that takes
    /// an inner exception.
    /// </summary>
    public class EntityDoesNotExistException : AmazonDirectoryServiceException
    {
        public EntityDoesNotExistException(string message) : base(message) { }

        public EntityDoesNotExistException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class EntityAlreadyExistsException : AmazonDirectoryServiceException
    {
        public EntityAlreadyExistsException(string message) : base(message) { }

        public EntityAlreadyExistsException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidParameterException : AmazonDirectoryServiceException
    {
        public InvalidParameterException(string message) : base(message) { }

        public InvalidParameterException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
