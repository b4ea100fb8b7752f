// Replacement for AWSSDK.CloudWatchLogs (not served here): the constant (enum) classes the code and the stand-in use.
using Amazon.Runtime;

namespace Amazon.CloudWatchLogs
{
    public class QueryStatus : ConstantClass
    {
        public static readonly QueryStatus Cancelled = new QueryStatus("Cancelled");
        public static readonly QueryStatus Complete = new QueryStatus("Complete");
        public static readonly QueryStatus Failed = new QueryStatus("Failed");
        public static readonly QueryStatus Running = new QueryStatus("Running");
        public static readonly QueryStatus Scheduled = new QueryStatus("Scheduled");
        public static readonly QueryStatus Timeout = new QueryStatus("Timeout");
        public static readonly QueryStatus Unknown = new QueryStatus("Unknown");

        public QueryStatus(string value) : base(value) { }

        public static QueryStatus FindValue(string value) => FindValue<QueryStatus>(value);

        public static implicit operator QueryStatus(string value) => FindValue(value);
    }
}
