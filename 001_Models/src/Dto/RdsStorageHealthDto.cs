/*
 * Storage snapshot of one database instance. It carries allocated size and the autoscaling
 * ceiling, free space with used figures derived from it, SQL-side sizes, and storage type, IOPS
 * and throughput. Nothing is computed here, so the relations noted on the fields hold only as the
 * code filling them keeps them, and nullable values stay null when unknown.
 */
namespace Models.Dto
{
    public sealed class RdsStorageHealthDto
    {
        public string DbInstanceIdentifier { get; set; } = default!;
        public string? DbInstanceClass { get; set; }
        public string? Engine { get; set; }
        public string? DbInstanceStatus { get; set; }

        public decimal AllocatedStorageGb { get; set; }
        public decimal? MaxAllocatedStorageGb { get; set; }
        public bool StorageAutoscalingEnabled { get; set; }

        public decimal? FreeStorageGb { get; set; }          // from CW
        public decimal? UsedStorageGb { get; set; }          // allocated - free
        public decimal? UsedStoragePercent { get; set; }     // used / allocated

        /// <summary>
        /// With 100 GB allocated and 75 GB used this is 25 GB, which matches free storage when the
        /// figures agree.
        /// </summary>
        public decimal? RemainingAllocatedStorageGb { get; set; } // allocated - used
        public decimal? RemainingAutoscaleHeadroomGb { get; set; } // max - allocated (if autoscaling)

        public decimal? SqlAllocatedGb { get; set; }
        public decimal? SqlUsedGb { get; set; }
        public decimal? SqlFreeGb { get; set; }

        public string? StorageType { get; set; }
        public int? Iops { get; set; }
        public int? StorageThroughput { get; set; }
    }
}
