namespace Models.Dto
{
    /// <summary>
    /// One row of the workspace list and its export. The export picks properties by the names in
    /// UserWorkspaceColumnConfiguration; Tags holds the workspace's tags by name.
    /// </summary>
    public class WorkspaceItem
    {
        public string Account { get; set; }
        public string Region { get; set; }
        public string ComputerName { get; set; }
        public string WorkSpId { get; set; }
        public string MmrDescription { get; set; }
        public string RegCode { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string ComputeTypeName { get; set; }
        public string RunningMode { get; set; }
        public string BundleId { get; set; }
        public string State { get; set; }
        public DateTime? LastActivity { get; set; }
        public string DirectoryId { get; set; }
        public DateTime Updated { get; set; }
        public string Protocol { get; set; }
        public DateTime? Agent { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int? UnusedDays { get; set; }
        public TimeSpan? RebootTime { get; set; }
        public int? RootVolume { get; set; }
        public int? UserVolume { get; set; }
        public string Email { get; set; }
        public bool AutoProvisioned { get; set; }
        public bool RootVolumeEncryptionEnabled { get; set; }
        public bool UserVolumeEncryptionEnabled { get; set; }
        /// <summary>True for the standby (secondary) desktop of a multi-region pair.</summary>
        public bool Secondary { get; set; }
        public Dictionary<string, string> Tags { get; set; }
    }
}
