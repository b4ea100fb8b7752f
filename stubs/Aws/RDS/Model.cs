// Replacement for AWSSDK.RDS (not served here): requests, responses, model types, constants and exceptions the code uses, and the stand-in's DB instances and events.
using Amazon.Runtime;
using Amazon.RDS.Model;

namespace Amazon.RDS
{
    public class SourceType : ConstantClass
    {
        public static readonly SourceType DbCluster = new SourceType("db-cluster");
        public static readonly SourceType DbInstance = new SourceType("db-instance");
        public static readonly SourceType DbParameterGroup = new SourceType("db-parameter-group");
        public static readonly SourceType DbSecurityGroup = new SourceType("db-security-group");
        public static readonly SourceType DbSnapshot = new SourceType("db-snapshot");

        public SourceType(string value) : base(value) { }

        public static SourceType FindValue(string value) => FindValue<SourceType>(value);

        public static implicit operator SourceType(string value) => FindValue(value);
    }
}

namespace Amazon.RDS.Model
{
    /// <summary>
    /// This type carries only these fields, whereas the SDK's DBInstance also has fields such as
    /// Endpoint and AvailabilityZone, which callers never see filled here.
    /// </summary>
    public class DBInstance
    {
        public int? AllocatedStorage { get; set; }
        public string DBInstanceClass { get; set; }
        public string DBInstanceIdentifier { get; set; }
        public string DBInstanceStatus { get; set; }
        public string Engine { get; set; }
        public int? Iops { get; set; }
        public int? MaxAllocatedStorage { get; set; }
        public int? StorageThroughput { get; set; }
        public string StorageType { get; set; }
    }

    public class Event
    {
        public DateTime? Date { get; set; }
        public List<string> EventCategories { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
        public string Message { get; set; }
        public string SourceIdentifier { get; set; }
        public SourceType SourceType { get; set; }
    }

    /// <summary>
    /// This request has no Filters, unlike the SDK's, so instances can be narrowed here only by
    /// identifier.
    /// </summary>
    public class DescribeDBInstancesRequest : AmazonWebServiceRequest
    {
        public string DBInstanceIdentifier { get; set; }
        public string Marker { get; set; }
        public int? MaxRecords { get; set; }
    }

    public class DescribeDBInstancesResponse : AmazonWebServiceResponse
    {
        public List<DBInstance> DBInstances { get; set; } = AWSConfigs.InitializeCollections ? new List<DBInstance>() : null;
        public string Marker { get; set; }
    }

    /// <summary>
    /// This request has no EventCategories or Filters, unlike the SDK's, so events cannot be
    /// narrowed by category here.
    /// </summary>
    public class DescribeEventsRequest : AmazonWebServiceRequest
    {
        public int? Duration { get; set; }
        public DateTime? EndTime { get; set; }
        public string Marker { get; set; }
        public int? MaxRecords { get; set; }
        public string SourceIdentifier { get; set; }
        public SourceType SourceType { get; set; }
        public DateTime? StartTime { get; set; }
    }

    public class DescribeEventsResponse : AmazonWebServiceResponse
    {
        public List<Event> Events { get; set; } = AWSConfigs.InitializeCollections ? new List<Event>() : null;
        public string Marker { get; set; }
    }

    public class DBInstanceNotFoundException : AmazonRDSException
    {
        public DBInstanceNotFoundException(string message) : base(message) { }

        public DBInstanceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidParameterValueException : AmazonRDSException
    {
        public InvalidParameterValueException(string message) : base(message) { }

        public InvalidParameterValueException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}

namespace AwsStandIn
{
    public partial class RegionState
    {
        public List<DBInstance> DBInstances { get; set; } = new();
        public List<Event> RdsEvents { get; set; } = new();
    }
}

namespace Amazon.RDS
{
    using AwsStandIn;

    public partial interface IAmazonRDS
    {
        Task<DescribeDBInstancesResponse> DescribeDBInstancesAsync(DescribeDBInstancesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeEventsResponse> DescribeEventsAsync(DescribeEventsRequest request, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// DescribeDBInstances: all instances, or the one named (DBInstanceNotFoundException if none).
    /// DescribeEvents: events of the source in [StartTime, EndTime], or in the last Duration minutes
    /// (default 60), newest first as RDS lists them; MaxRecords 20–100 (default 100) with Marker paging.
    /// </summary>
    public partial class AmazonRDSClient
    {
        private static Exception BadMarker(string m) => StandInErrors.Make<InvalidParameterValueException>(m, "InvalidParameterValue");

        public Task<DescribeDBInstancesResponse> DescribeDBInstancesAsync(DescribeDBInstancesRequest request, CancellationToken cancellationToken = default) =>
            Call(r =>
            {
                IEnumerable<DBInstance> items = r.DBInstances;
                if (!string.IsNullOrEmpty(request.DBInstanceIdentifier))
                {
                    items = items.Where(i => string.Equals(i.DBInstanceIdentifier, request.DBInstanceIdentifier, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (!items.Any())
                        throw StandInErrors.Make<DBInstanceNotFoundException>($"DBInstance {request.DBInstanceIdentifier} not found.", "DBInstanceNotFound", System.Net.HttpStatusCode.NotFound);
                }
                if (request.MaxRecords is < 20 or > 100) throw BadMarker("MaxRecords must be between 20 and 100.");
                var page = Paging.Page(items.ToList(), request.Marker, request.MaxRecords, 100, out var next, BadMarker);
                return new DescribeDBInstancesResponse { DBInstances = StandInState.CloneAll(page), Marker = next };
            }, cancellationToken);

        public Task<DescribeEventsResponse> DescribeEventsAsync(DescribeEventsRequest request, CancellationToken cancellationToken = default) =>
            Call(r =>
            {
                if (!string.IsNullOrEmpty(request.SourceIdentifier) && request.SourceType == null)
                    throw BadMarker("SourceType is required when SourceIdentifier is given.");
                if (request.MaxRecords is < 20 or > 100) throw BadMarker("MaxRecords must be between 20 and 100.");
                var now = DateTime.UtcNow;
                var end = request.EndTime?.ToUniversalTime() ?? now;
                var start = request.StartTime?.ToUniversalTime() ?? (request.Duration.HasValue ? now.AddMinutes(-request.Duration.Value) : end.AddHours(-1));
                var items = r.RdsEvents
                    .Where(e => request.SourceType == null || e.SourceType == request.SourceType)
                    .Where(e => string.IsNullOrEmpty(request.SourceIdentifier) || string.Equals(e.SourceIdentifier, request.SourceIdentifier, StringComparison.OrdinalIgnoreCase))
                    .Where(e => e.Date.HasValue && e.Date.Value.ToUniversalTime() >= start && e.Date.Value.ToUniversalTime() <= end)
                    .OrderByDescending(e => e.Date).ToList();
                var page = Paging.Page(items, request.Marker, request.MaxRecords, 100, out var next, BadMarker);
                return new DescribeEventsResponse { Events = StandInState.CloneAll(page), Marker = next };
            }, cancellationToken);
    }
}
