/*
 * Holds one average latency sample, in milliseconds, for a workspace and instance at a UTC
 * timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;

public sealed class WorkspaceLatency
{
    [Key]
    public int Id { get; set; }

    [StringLength(50)]
    public string WorkspaceId { get; set; }

    [StringLength(50)]
    public string InstanceId { get; set; }

    public DateTime TimestampUtc { get; set; }

    public double AverageLatencyMs { get; set; }
}
