namespace Models.Dto.WorkSpaceLogEvent
{
    /// <summary>
    /// One WorkSpaces connection event read from a CloudWatch Logs query.
    /// </summary>
    public class logevent
    {
        public Detail detail { get; set; }
    }

    /// <summary>
    /// The event's detail fields, named as in the log.
    /// </summary>
    public class Detail
    {
        public string clientIpAddress { get; set; }
        public string workspacesClientProductName { get; set; }
        public DateTime loginTime { get; set; }
        public string actionType { get; set; }
        public string clientPlatform { get; set; }
        public string clientVersion { get; set; }
    }
}
