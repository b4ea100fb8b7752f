/*
 * Declares CohortBand, a learned percentile band for one bundle, compute type, region,
 * hour-of-week and metric. It also declares the IEntityTypeConfiguration classes for CohortBand,
 * WorkspaceStatsAgg15, WorkspaceBaseline, AnomalyAlert and AnomalySuppressor, which set table
 * names, keys and indexes. These classes take effect only when a DbContext applies them. Their
 * keys repeat the [PrimaryKey] attributes on CohortBand and WorkspaceBaseline, so the two must be
 * changed together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;

/// <summary>
/// Cohort band = learned norm for a specific cohort and time-of-week (hour-of-week).
/// Example key: ("DCV-GP","US-East-1", HourOfWeek=48, Metric="cpu").
/// </summary>
[PrimaryKey(nameof(BundleId), nameof(ComputeTypeName), nameof(Region), nameof(HourOfWeek), nameof(Metric))]
public class CohortBand
{
    [MaxLength(50)]
    public string BundleId { get; set; }

    [MaxLength(50)]
    public string ComputeTypeName { get; set; }

    [MaxLength(50)]
    public string Region { get; set; }

    /// <summary>0..167 (Mon=0 ... Sun=167) based on server UTC or a configured local baseline.</summary>
    public byte HourOfWeek { get; set; }

    /// <summary>
    /// Capped at 24 characters here and in WorkspaceBaseline, while AnomalyAlert.Metric allows 32.
    /// </summary>
    [MaxLength(24)]
    public string Metric { get; set; }

    /// <summary>Typical band: p50 (median), p90, p95, p99</summary>
    [Precision(18, 4)]
    public decimal? P50 { get; set; }

    [Precision(18, 4)]
    public decimal? P90 { get; set; }

    [Precision(18, 4)]
    public decimal? P95 { get; set; }

    [Precision(18, 4)]
    public decimal? P99 { get; set; }

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

public class WorkspaceStatsAgg15Config : IEntityTypeConfiguration<WorkspaceStatsAgg15>
{
    public void Configure(EntityTypeBuilder<WorkspaceStatsAgg15> b)
    {
        b.ToTable("WorkspaceStatsAgg15");
        b.HasKey(x => x.Id);
        // Unique, so there is at most one row per instance and bucket start; inserting a second
        // row for the same 15-minute bucket fails, so writers must update the existing row
        // instead.
        b.HasIndex(x => new { x.InstanceId, x.WindowStartUtc }).IsUnique();
        // The composite index above leads with InstanceId, so this separate index lets queries
        // filtered by time alone across all instances use an index.
        b.HasIndex(x => x.WindowStartUtc);
    }
}

public class WorkspaceBaselineConfig : IEntityTypeConfiguration<WorkspaceBaseline>
{
    public void Configure(EntityTypeBuilder<WorkspaceBaseline> b)
    {
        b.ToTable("WorkspaceBaselines");
        // Allows one row per instance, metric and window label, so a second row for the same
        // triple is rejected.
        b.HasKey(x => new { x.InstanceId, x.Metric, x.Window });
    }
}

public class CohortBandConfig : IEntityTypeConfiguration<CohortBand>
{
    public void Configure(EntityTypeBuilder<CohortBand> b)
    {
        b.ToTable("CohortBands");
        b.HasKey(x => new { x.BundleId, x.ComputeTypeName, x.Region, x.HourOfWeek, x.Metric });
        // Leaves out BundleId, the leading key column, so lookups by compute type, region, hour
        // and metric across all bundles can still use an index.
        b.HasIndex(x => new { x.ComputeTypeName, x.Region, x.HourOfWeek, x.Metric });
    }
}

public class AnomalyAlertConfig : IEntityTypeConfiguration<AnomalyAlert>
{
    public void Configure(EntityTypeBuilder<AnomalyAlert> b)
    {
        b.ToTable("AnomalyAlerts");
        b.HasKey(x => x.Id);
        // Columns are ordered to find one instance's alerts for one metric and status, with
        // DetectedUtc last so that range within them is ordered by time.
        b.HasIndex(x => new { x.InstanceId, x.Metric, x.Status, x.DetectedUtc });
        b.Property(x => x.EvidenceJson).HasColumnType("nvarchar(max)");
    }
}

public class AnomalySuppressorConfig : IEntityTypeConfiguration<AnomalySuppressor>
{
    public void Configure(EntityTypeBuilder<AnomalySuppressor> b)
    {
        b.ToTable("AnomalySuppressor");
        b.HasKey(x => x.Id);
        // The index is on exact column values, and null or "*" both mean any, so matching a
        // wildcard suppressor needs extra conditions beyond an equality lookup.
        b.HasIndex(x => new { x.DirectoryId, x.InstanceId, x.Metric, x.Active });
    }
}
