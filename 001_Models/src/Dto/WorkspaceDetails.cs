namespace Models.Dto
{
    /// <summary>
    /// One workspace as AWS describes it now, with its last connection.
    /// </summary>
    public class WorkspaceDetails
    {
        public string Account { get; set; }
        public string WorkSpId { get; set; }
        public string ComputerName { get; set; }
        public string BundleId { get; set; }
        public string DirectoryId { get; set; }
        public string ErrorMessage { get; set; }
        public string RunningMode { get; set; }
        public string ComputeTypeName { get; set; }
        public string IpAddress { get; set; }
        public string State { get; set; }
        public string Protocol { get; set; }
        public DateTime? LastConnect { get; set; }
        public int? UnusedDays { get; set; }
        public string Username { get; set; }
    }
}
