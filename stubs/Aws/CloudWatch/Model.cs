// Replacement for AWSSDK.CloudWatch (not served here): requests, responses, model types and exceptions the code uses.
using Amazon.Runtime;

namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DimensionFilter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The SDK's Datapoint also carries an ExtendedStatistics dictionary for percentile values; it
    /// is absent here, so GetMetricStatistics can return only the five standard statistics.
    /// </summary>
    public class Datapoint
    {
        public double? Average { get; set; }
        public double? Maximum { get; set; }
        public double? Minimum { get; set; }
        public double? SampleCount { get; set; }
        public double? Sum { get; set; }
        public DateTime? Timestamp { get; set; }
        public StandardUnit Unit { get; set; }
    }

    public class Metric
    {
        public List<Dimension> Dimensions { get; set; } = AWSConfigs.InitializeCollections ? new List<Dimension>() : null;
        public string MetricName { get; set; }
        public string Namespace { get; set; }
    }

    public class MetricStat
    {
        public Metric Metric { get; set; }
        public int? Period { get; set; }
        public string Stat { get; set; }
        public StandardUnit Unit { get; set; }
    }

    /// <summary>
    /// Unlike the SDK class, this one has no Expression, Period or AccountId, so a query can only
    /// name a metric through MetricStat.
    /// </summary>
    public class MetricDataQuery
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public MetricStat MetricStat { get; set; }
        public bool? ReturnData { get; set; }
    }

    public class MessageData
    {
        public string Code { get; set; }
        public string Value { get; set; }
    }

    public class MetricDataResult
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public List<MessageData> Messages { get; set; } = AWSConfigs.InitializeCollections ? new List<MessageData>() : null;
        public StatusCode StatusCode { get; set; }
        public List<DateTime> Timestamps { get; set; } = AWSConfigs.InitializeCollections ? new List<DateTime>() : null;
        public List<double> Values { get; set; } = AWSConfigs.InitializeCollections ? new List<double>() : null;
    }

    /// <summary>
    /// The SDK request also has an ExtendedStatistics list for percentiles; there is none here, so
    /// only the standard statistics can be requested.
    /// </summary>
    public class GetMetricStatisticsRequest : AmazonWebServiceRequest
    {
        public List<Dimension> Dimensions { get; set; } = AWSConfigs.InitializeCollections ? new List<Dimension>() : null;
        public DateTime? EndTime { get; set; }
        public string MetricName { get; set; }
        public string Namespace { get; set; }
        public int? Period { get; set; }
        public DateTime? StartTime { get; set; }
        public List<string> Statistics { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public StandardUnit Unit { get; set; }
    }

    public class GetMetricStatisticsResponse : AmazonWebServiceResponse
    {
        public List<Datapoint> Datapoints { get; set; } = AWSConfigs.InitializeCollections ? new List<Datapoint>() : null;
        public string Label { get; set; }
    }

    public class GetMetricDataRequest : AmazonWebServiceRequest
    {
        public DateTime? EndTime { get; set; }
        public int? MaxDatapoints { get; set; }
        public List<MetricDataQuery> MetricDataQueries { get; set; } = AWSConfigs.InitializeCollections ? new List<MetricDataQuery>() : null;
        public string NextToken { get; set; }
        public ScanBy ScanBy { get; set; }
        public DateTime? StartTime { get; set; }
    }

    public class GetMetricDataResponse : AmazonWebServiceResponse
    {
        public List<MessageData> Messages { get; set; } = AWSConfigs.InitializeCollections ? new List<MessageData>() : null;
        public List<MetricDataResult> MetricDataResults { get; set; } = AWSConfigs.InitializeCollections ? new List<MetricDataResult>() : null;
        public string NextToken { get; set; }
    }

    public class ListMetricsRequest : AmazonWebServiceRequest
    {
        public List<DimensionFilter> Dimensions { get; set; } = AWSConfigs.InitializeCollections ? new List<DimensionFilter>() : null;
        public string MetricName { get; set; }
        public string Namespace { get; set; }
        public string NextToken { get; set; }
        public RecentlyActive RecentlyActive { get; set; }
    }

    public class ListMetricsResponse : AmazonWebServiceResponse
    {
        public List<Metric> Metrics { get; set; } = AWSConfigs.InitializeCollections ? new List<Metric>() : null;
        public string NextToken { get; set; }
    }

    /// <summary>
    /// The SDK request also has an OutputFormat property; this one has only the widget JSON.
    /// </summary>
    public class GetMetricWidgetImageRequest : AmazonWebServiceRequest
    {
        public string MetricWidget { get; set; }
    }

    public class GetMetricWidgetImageResponse : AmazonWebServiceResponse
    {
        public MemoryStream MetricWidgetImage { get; set; }
    }

    /// <summary>
    /// These exception classes have only the message constructor and the full error-detail
    /// constructor; the SDK's exception classes also have constructors that take an inner
    /// exception.
    /// </summary>
    public class InvalidParameterValueException : AmazonCloudWatchException
    {
        public InvalidParameterValueException(string message) : base(message) { }

        public InvalidParameterValueException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidParameterCombinationException : AmazonCloudWatchException
    {
        public InvalidParameterCombinationException(string message) : base(message) { }

        public InvalidParameterCombinationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class MissingRequiredParameterException : AmazonCloudWatchException
    {
        public MissingRequiredParameterException(string message) : base(message) { }

        public MissingRequiredParameterException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidNextTokenException : AmazonCloudWatchException
    {
        public InvalidNextTokenException(string message) : base(message) { }

        public InvalidNextTokenException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
