namespace Models.Dto
{
    /// <summary>
    /// A live pool session as the WorkSpaces service reports it. PoolId is the service's pool id.
    /// </summary>
    public class WorkspacePoolSessionDto
    {
        public string Account { get; set; }
        public string Region { get; set; }
        public string SessionId { get; set; }
        public string PoolId { get; set; }
        public string InstanceId { get; set; }
        public string UserId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime ExpirationTime { get; set; }
        public string ConnectionState { get; set; }
    }
}
