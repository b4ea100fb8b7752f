namespace Models.Dto
{
    /// <summary>
    /// Index fragmentation and recent deadlocks for the application database. When a part could not
    /// be read, its Available flag is false and its note says why.
    /// </summary>
    public sealed class DatabaseDiagnosticsReport
    {
        public DateTime CheckedAtUtc { get; set; }

        public bool FragmentationAvailable { get; set; }
        public string FragmentationNote { get; set; }
        public List<FragmentedIndexDto> FragmentedIndexes { get; set; } = new();

        public bool DeadlocksAvailable { get; set; }
        public string DeadlockNote { get; set; }
        public List<DatabaseDeadlockDto> Deadlocks { get; set; } = new();
        /// <summary>
        /// True when the login lacks the server permission needed to read the system_health
        /// session; RequiredDeadlockPermission names it and DiagnosticLogin is the login.
        /// </summary>
        public bool DeadlockPermissionMissing { get; set; }
        public string DiagnosticLogin { get; set; }
        public string RequiredDeadlockPermission { get; set; }
        public bool RingBufferTruncated { get; set; }

        /// <summary>
        /// Null when it could not be read.
        /// </summary>
        public bool? ReadCommittedSnapshotEnabled { get; set; }
    }

    public class FragmentedIndexDto
    {
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public int PartitionNumber { get; set; }
        public long PageCount { get; set; }
        public double FragmentationPercent { get; set; }
    }
}
