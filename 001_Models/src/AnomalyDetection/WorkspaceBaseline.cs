/*
 * Stores one rolling baseline per instance, metric and window label as a center and a dispersion.
 * The composite key is declared both by the attribute and by WorkspaceBaselineConfig.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;

[PrimaryKey(nameof(InstanceId), nameof(Metric), nameof(Window))]
public class WorkspaceBaseline
{
    [MaxLength(50)]
    public string InstanceId { get; set; }

    [MaxLength(24)]
    public string Metric { get; set; } // "cpu","ram","root_free_gb","user_free_gb"

    /// <summary>
    /// Defaults to "7d" when not set; because Window is part of the key, baselines for other window
    /// labels can coexist for the same instance and metric.
    /// </summary>
    [MaxLength(16)]
    public string Window { get; set; } = "7d"; // rolling window label

    [Precision(18, 4)]
    public decimal Center { get; set; } // Median or EWMA

    [Precision(18, 4)]
    public decimal Dispersion { get; set; } // MAD or SD

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}
