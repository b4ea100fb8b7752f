/*
 * Persists one detected anomaly and defines byte constants for its Status column. The alert stores
 * the observed value next to the baseline center and dispersion it was compared with, a score and
 * a severity. It also keeps evidence as free-form JSON, and audit fields for who acknowledged or
 * closed it and when.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;

public class AnomalyAlert
{
    [Key]
    public long Id { get; set; }

    [MaxLength(50)]
    public string? InstanceId { get; set; }

    [MaxLength(50)]
    public string? WorkSpId { get; set; }

    [MaxLength(50)]
    public string? Username { get; set; }

    /// <summary>cpu | ram | root_free_gb | user_free_gb</summary>
    [MaxLength(32)]
    public string? Metric { get; set; }

    /// <summary>1=info, 2=warn, 3=critical</summary>
    public byte Severity { get; set; }

    [Precision(18, 4)]
    public decimal? Score { get; set; }

    [Precision(18, 4)]
    public decimal? Observed { get; set; }

    [Precision(18, 4)]
    public decimal? BaselineCenter { get; set; }

    [Precision(18, 4)]
    public decimal? BaselineDispersion { get; set; }

    /// <summary>
    /// Unbounded text; AnomalyAlertConfig maps this column to nvarchar(max).
    /// </summary>
    public string? EvidenceJson { get; set; }

    /// <summary>0=Open, 1=Acknowledged, 2=Suppressed, 3=Closed</summary>
    public byte Status { get; set; }

    [MaxLength(50)]
    public string? AcknowledgedBy { get; set; }

    public DateTime? AcknowledgedUtc { get; set; }

    [MaxLength(50)]
    public string? ClosedBy { get; set; }

    public DateTime? ClosedUtc { get; set; }

    /// <summary>
    /// Filled with the current UTC time when the object is constructed; a value loaded from the
    /// database overwrites it.
    /// </summary>
    public DateTime DetectedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Status values for AnomalyAlert.Status.</summary>
public class AnomalyAlertStatus
{
    /// <summary>
    /// Open is 0, the byte default, so an AnomalyAlert whose Status was never assigned reads as
    /// Open.
    /// </summary>
    public const byte Open = 0;
    public const byte Acknowledged = 1;
    public const byte Suppressed = 2;
    public const byte Closed = 3;
}
