/*
 * Two result shapes for WorkSpace health: a full summary over a UTC time window with an overall
 * verdict, nullable average and percentile metrics, top processes and anomalies, and a small
 * latency snapshot for one WorkSpace.
 */
using System;
using System.Collections.Generic;

namespace Models.Dto;

public class WorkspaceHealthSummary
{
    public string ComputerName { get; set; }
    public string Username { get; set; }
    public string DirectoryId { get; set; }
    public string Region { get; set; }

    public DateTime WindowStartUtc { get; set; }
    public DateTime WindowEndUtc { get; set; }

    public bool HasPerformanceIssue { get; set; }
    public string OverallAssessment { get; set; }

    public double? CpuAvgPct { get; set; }
    public double? CpuP95Pct { get; set; }
    public double? MemoryAvgPct { get; set; }
    public double? MemoryP95Pct { get; set; }
    public double? SwapP95Pct { get; set; }
    public double? RootFreeGb { get; set; }
    public double? UserFreeGb { get; set; }
    public double? NetworkInKbP95 { get; set; }
    public double? NetworkOutKbP95 { get; set; }
    public double? LatencyMs { get; set; }
    public double? LatencyMsP95 { get; set; }
    public double? AverageStartupSeconds { get; set; }

    /// <summary>
    /// Both lists start empty, so callers can add or enumerate without a null check unless they are
    /// reassigned to null.
    /// </summary>
    public List<TopProcessSample> TopProcesses { get; set; } = new();
    public List<AnomalyAlertSummary> Anomalies { get; set; } = new();
}

public sealed class WorkspaceLatencySnapshotDto
{
    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string WorkspaceId { get; set; } = string.Empty;
    public DateTime? TimestampUtc { get; set; }
    public double? AverageLatencyMs { get; set; }
}
