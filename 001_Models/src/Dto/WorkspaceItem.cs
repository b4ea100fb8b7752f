/*
 * Flat row type for one workspace, carrying its identity, user, network, compute, state, dates,
 * volumes and encryption flags. Each exported property carries a CsvHeader attribute whose text is
 * the column label, so renaming a property leaves its label unchanged.
 */
using Models.Attributes;

namespace Models.Dto
{
    /// <summary>
    /// One row of the workspace list and its export. The selected export picks properties by the
    /// names in UserWorkspaceColumnConfiguration, the full export every CsvHeader one; Tags holds
    /// the workspace's tags by name.
    /// </summary>
    public class WorkspaceItem
    {
        [CsvHeader("Account")] public string Account { get; set; }
        [CsvHeader("Region")] public string Region { get; set; }
        [CsvHeader("Computer Name")] public string ComputerName { get; set; }
        [CsvHeader("WorkSpace ID")] public string WorkSpId { get; set; }
        /// <summary>
        /// The header label differs from the property name here, as it does on WorkSpId, RegCode
        /// and ComputeTypeName, so column names in the configuration must match property names, not
        /// labels.
        /// </summary>
        [CsvHeader("WorkSpace Type")] public string MmrDescription { get; set; }
        [CsvHeader("Registration Code")] public string RegCode { get; set; }
        [CsvHeader("Username")] public string Username { get; set; }
        [CsvHeader("Name")] public string Name { get; set; }
        [CsvHeader("IP Address")] public string IpAddress { get; set; }
        [CsvHeader("Compute Type")] public string ComputeTypeName { get; set; }
        [CsvHeader("Running Mode")] public string RunningMode { get; set; }
        [CsvHeader("Bundle ID")] public string BundleId { get; set; }
        [CsvHeader("State")] public string State { get; set; }
        /// <summary>
        /// Nullable dates and numbers can be null, while Updated is a plain DateTime that defaults
        /// to DateTime.MinValue when it is never set.
        /// </summary>
        [CsvHeader("Last Activity")] public DateTime? LastActivity { get; set; }
        [CsvHeader("Directory ID")] public string DirectoryId { get; set; }
        [CsvHeader("Updated")] public DateTime Updated { get; set; }
        [CsvHeader("Protocol")] public string Protocol { get; set; }
        [CsvHeader("Agent")] public DateTime? Agent { get; set; }
        [CsvHeader("Created Date")] public DateTime? CreatedDate { get; set; }
        [CsvHeader("Unused Days")] public int? UnusedDays { get; set; }
        [CsvHeader("Reboot Time")] public TimeSpan? RebootTime { get; set; }
        [CsvHeader("Root Volume")] public int? RootVolume { get; set; }
        [CsvHeader("User Volume")] public int? UserVolume { get; set; }
        [CsvHeader("Email")] public string Email { get; set; }
        [CsvHeader("Auto Provisioned")] public bool AutoProvisioned { get; set; }
        [CsvHeader("Root Volume Encrypted")] public bool RootVolumeEncryptionEnabled { get; set; }
        [CsvHeader("User Volume Encrypted")] public bool UserVolumeEncryptionEnabled { get; set; }
        /// <summary>True for the standby (secondary) desktop of a multi-region pair.</summary>
        [CsvHeader("Secondary")] public bool Secondary { get; set; }
        /// <summary>
        /// Has no CsvHeader, so it is not among the attribute-labelled columns; its keys are tag
        /// names and its values are their text.
        /// </summary>
        public Dictionary<string, string> Tags { get; set; }
    }
}
