using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;

/// <summary>
/// A suppression rule. Null or "*" scope fields widen its reach, while Active and ExpiresUtc limit
/// it.
/// </summary>
public class AnomalySuppressor
{
    [Key]
    public int Id { get; set; }

    /// <summary>Null = any directory; "*" also means any.</summary>
    [MaxLength(50)]
    public string? DirectoryId { get; set; }

    /// <summary>Null = any InstanceId; "*" also means any.</summary>
    [MaxLength(50)]
    public string? InstanceId { get; set; }

    /// <summary>Null = all detectors (cpu/ram/root_free_gb/user_free_gb).</summary>
    [MaxLength(32)]
    public string? Metric { get; set; }

    /// <summary>Weekday + hour range, e.g., "Mon-Fri 03:00-04:00".</summary>
    [MaxLength(64)]
    public string? Cron { get; set; }

    [MaxLength(128)]
    public string? ProcessName { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    /// <summary>
    /// New rules start out active.
    /// </summary>
    public bool Active { get; set; } = true;

    /// <summary>
    /// CreatedUtc has no default, so when unset it is DateTime.MinValue.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    [MaxLength(50)]
    public string? Contains { get; set; }

    [MaxLength(500)]
    public string? Note { get; set; }

    [MaxLength(200)]
    public string? CreatedBy { get; set; }
}
