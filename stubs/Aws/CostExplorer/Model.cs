// Replacement for AWSSDK.CostExplorer (not served here): requests, responses, model types and exceptions the code uses.
using Amazon.Runtime;

namespace Amazon.CostExplorer.Model
{
    public class DateInterval
    {
        public string End { get; set; }
        public string Start { get; set; }
    }

    public class DimensionValues
    {
        public Dimension Key { get; set; }
        public List<string> Values { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    /// <summary>
    /// Expression here has no Tags or CostCategories members, unlike the SDK's class, so filters
    /// can only test dimensions.
    /// </summary>
    public class Expression
    {
        public List<Expression> And { get; set; } = AWSConfigs.InitializeCollections ? new List<Expression>() : null;
        public DimensionValues Dimensions { get; set; }
        public Expression Not { get; set; }
        public List<Expression> Or { get; set; } = AWSConfigs.InitializeCollections ? new List<Expression>() : null;
    }

    public class GroupDefinition
    {
        public string Key { get; set; }
        public GroupDefinitionType Type { get; set; }
    }

    public class MetricValue
    {
        public string Amount { get; set; }
        public string Unit { get; set; }
    }

    public class Group
    {
        public List<string> Keys { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public Dictionary<string, MetricValue> Metrics { get; set; } = AWSConfigs.InitializeCollections ? new Dictionary<string, MetricValue>() : null;
    }

    public class ResultByTime
    {
        public bool? Estimated { get; set; }
        public List<Group> Groups { get; set; } = AWSConfigs.InitializeCollections ? new List<Group>() : null;
        public DateInterval TimePeriod { get; set; }
        public Dictionary<string, MetricValue> Total { get; set; } = AWSConfigs.InitializeCollections ? new Dictionary<string, MetricValue>() : null;
    }

    public class DimensionValuesWithAttributes
    {
        public Dictionary<string, string> Attributes { get; set; } = AWSConfigs.InitializeCollections ? new Dictionary<string, string>() : null;
        public string Value { get; set; }
    }

    public class GetCostAndUsageRequest : AmazonWebServiceRequest
    {
        public Expression Filter { get; set; }
        public Granularity Granularity { get; set; }
        public List<GroupDefinition> GroupBy { get; set; } = AWSConfigs.InitializeCollections ? new List<GroupDefinition>() : null;
        public List<string> Metrics { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string NextPageToken { get; set; }
        public DateInterval TimePeriod { get; set; }
    }

    /// <summary>
    /// The SDK's GetCostAndUsageResponse also has DimensionValueAttributes, which this stub leaves
    /// out.
    /// </summary>
    public class GetCostAndUsageResponse : AmazonWebServiceResponse
    {
        public List<GroupDefinition> GroupDefinitions { get; set; } = AWSConfigs.InitializeCollections ? new List<GroupDefinition>() : null;
        public string NextPageToken { get; set; }
        public List<ResultByTime> ResultsByTime { get; set; } = AWSConfigs.InitializeCollections ? new List<ResultByTime>() : null;
    }

    /// <summary>
    /// GetDimensionValuesRequest here lacks the Filter, MaxResults and SortBy properties that the
    /// SDK's request offers.
    /// </summary>
    public class GetDimensionValuesRequest : AmazonWebServiceRequest
    {
        public Context Context { get; set; }
        public Dimension Dimension { get; set; }
        public string NextPageToken { get; set; }
        public string SearchString { get; set; }
        public DateInterval TimePeriod { get; set; }
    }

    public class GetDimensionValuesResponse : AmazonWebServiceResponse
    {
        public List<DimensionValuesWithAttributes> DimensionValues { get; set; } = AWSConfigs.InitializeCollections ? new List<DimensionValuesWithAttributes>() : null;
        public string NextPageToken { get; set; }
        public int? ReturnSize { get; set; }
        public int? TotalSize { get; set; }
    }

    public class DataUnavailableException : AmazonCostExplorerException
    {
        public DataUnavailableException(string message) : base(message) { }

        public DataUnavailableException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidNextTokenException : AmazonCostExplorerException
    {
        public InvalidNextTokenException(string message) : base(message) { }

        public InvalidNextTokenException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ValidationException : AmazonCostExplorerException
    {
        public ValidationException(string message) : base(message) { }

        public ValidationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
