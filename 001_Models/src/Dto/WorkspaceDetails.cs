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

        // Set from the portal's own record of the workspace (the home page's tiles, the API's lists).
        public string Region { get; set; }
        public double? AP { get; set; }
        public double? AM { get; set; }
        public bool AutoChangePending { get; set; }
        public string ChangeTypeTo { get; set; }
        public bool SecondaryWorkSpace { get; set; }
        public int? RebootHour { get; set; }
    }
}
