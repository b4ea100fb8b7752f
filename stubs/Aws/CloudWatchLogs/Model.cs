// Replacement for AWSSDK.CloudWatchLogs (not served here): the Logs Insights requests, responses, model types and exceptions the code uses.
using Amazon.Runtime;

namespace Amazon.CloudWatchLogs.Model
{
    /// <summary>
    /// The SDK's StartQueryRequest also has LogGroupIdentifiers, which this stub lacks.
    /// </summary>
    public class StartQueryRequest : AmazonWebServiceRequest
    {
        public long? EndTime { get; set; }
        public int? Limit { get; set; }
        public string LogGroupName { get; set; }
        public List<string> LogGroupNames { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string QueryString { get; set; }
        public long? StartTime { get; set; }
    }

    public class StartQueryResponse : AmazonWebServiceResponse
    {
        public string QueryId { get; set; }
    }

    public class GetQueryResultsRequest : AmazonWebServiceRequest
    {
        public string QueryId { get; set; }
    }

    public class ResultField
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// This stub keeps only RecordsMatched; the SDK's QueryStatistics also carries RecordsScanned
    /// and BytesScanned.
    /// </summary>
    public class QueryStatistics
    {
        public double? RecordsMatched { get; set; }
    }

    public class GetQueryResultsResponse : AmazonWebServiceResponse
    {
        public List<List<ResultField>> Results { get; set; } = AWSConfigs.InitializeCollections ? new List<List<ResultField>>() : null;
        public QueryStatistics Statistics { get; set; }
        public QueryStatus Status { get; set; }
    }

    public class ResourceNotFoundException : AmazonCloudWatchLogsException
    {
        public ResourceNotFoundException(string message) : base(message) { }

        public ResourceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidParameterException : AmazonCloudWatchLogsException
    {
        public InvalidParameterException(string message) : base(message) { }

        public InvalidParameterException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class MalformedQueryException : AmazonCloudWatchLogsException
    {
        public MalformedQueryException(string message) : base(message) { }

        public MalformedQueryException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
