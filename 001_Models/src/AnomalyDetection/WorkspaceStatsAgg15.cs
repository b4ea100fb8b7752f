/*
 * Holds one 15-minute aggregate per instance: CPU and RAM p50, p90 and max, minimum free space and
 * its change on the root and user volumes, network megabytes received and sent in the interval,
 * and the peak process count. WorkspaceStatsAgg15Config makes the pair of InstanceId and
 * WindowStartUtc unique.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Models.AnomalyDetection;

public class WorkspaceStatsAgg15
{
    [Key]
    public long Id { get; set; } // PK

    [Required, MaxLength(50)]
    public string InstanceId { get; set; }

    public DateTime WindowStartUtc { get; set; } // 15-min bucket start (UTC)

    // Percentile stats (store precision to match SQL DDL)
    [Precision(10, 2)]
    public decimal? CpuP50 { get; set; }

    [Precision(10, 2)]
    public decimal? CpuP90 { get; set; }

    [Precision(10, 2)]
    public decimal? CpuMax { get; set; }

    [Precision(10, 2)]
    public decimal? RamP50 { get; set; }

    [Precision(10, 2)]
    public decimal? RamP90 { get; set; }

    [Precision(10, 2)]
    public decimal? RamMax { get; set; }

    // Disk deltas
    [Precision(10, 2)]
    public decimal? RootFreeGbMin { get; set; }

    [Precision(10, 2)]
    public decimal? RootFreeDeltaGb { get; set; }

    [Precision(10, 2)]
    public decimal? UserFreeGbMin { get; set; }

    [Precision(10, 2)]
    public decimal? UserFreeDeltaGb { get; set; }

    // Network (interval deltas only)
    [Precision(12, 2)]
    public decimal? NetRecvMb { get; set; }

    [Precision(12, 2)]
    public decimal? NetSentMb { get; set; }

    // From the latest TotalReport (max in window)
    public int? ProcCountMax { get; set; }

    /// <summary>
    /// Stamped with UTC now at construction unless it is set explicitly.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
