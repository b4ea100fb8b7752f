// Replacement for AWSSDK.WorkSpaces (not served here): the model types the code uses.
namespace Amazon.WorkSpaces.Model
{
    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class WorkspacesPoolSession
    {
        public string AuthenticationType { get; set; }
        public string ConnectionState { get; set; }
        public DateTime? ExpirationTime { get; set; }
        public string InstanceId { get; set; }
        public string PoolId { get; set; }
        public string SessionId { get; set; }
        public DateTime? StartTime { get; set; }
        public string UserId { get; set; }
    }
}
