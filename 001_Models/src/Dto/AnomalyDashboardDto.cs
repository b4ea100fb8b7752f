using System;
using System.Collections.Generic;

namespace Models.Dto;

/// <summary>List row for one anomaly index line grouped in the UI.</summary>
public class AnomalyIndexLineDto
{
    /// <summary>
    /// InstanceId and Metric default to an empty string, while the other strings may be null.
    /// Severity and Status are bytes, so they range from 0 to 255.
    /// </summary>
    public long Id { get; set; }
    public DateTime DetectedUtc { get; set; }
    public string WorkSpId { get; set; }
    public int DirectoryWorkSpaceId { get; set; }
    public string InstanceId { get; set; }  = "";
    public string Username { get; set; }
    public string Metric { get; set; } = "";
    public byte Severity { get; set; }
    public decimal? Score { get; set; }
    public decimal? Observed { get; set; }
    public string BundleId { get; set; }
    public string ComputeTypeName { get; set; }
    public string Region { get; set; }
    public string DirectoryId { get; set; }
    public byte Status { get; set; }
    public string EvidenceJson { get; set; }
}

/// <summary>
/// Every filter field is nullable so it can be left unset. Items starts empty, not null.
/// </summary>
public class AnomalyDirectoryWorkspaceDto
{
    public string DirectoryId { get; set; }
    public string Metric { get; set; }
    public byte? Severity { get; set; }
    public byte? Status { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }

    /// <summary>Raw detector lines inside this WorkSpace group.</summary>
    public List<AnomalyIndexLineDto> Items { get; set; } = new();
}

/// <summary>
/// Has the same columns as AnomalyIndexLineDto without DirectoryWorkSpaceId and EvidenceJson.
/// </summary>
public sealed class AnomalyListItemDto
{
    public long Id { get; set; }
    public DateTime DetectedUtc { get; set; }
    public string WorkSpId { get; set; }
    public string Username { get; set; }
    public string InstanceId { get; set; }  = "";
    public string Metric { get; set; } = "";
    public byte Severity { get; set; }
    public decimal? Score { get; set; }
    public decimal? Observed { get; set; }
    public string BundleId { get; set; }
    public string ComputeTypeName { get; set; }
    public string Region { get; set; }
    public string DirectoryId { get; set; }
    public byte Status { get; set; }
}

/// <summary>
/// Alerts starts empty, so a workspace with no alerts still has a usable list.
/// </summary>
public class AnomalyWorkspaceDto
{
    public string WorkSpId { get; set; }
    public string Username { get; set; }
    public string InstanceId { get; set; }  = "";
    public string BundleId { get; set; }
    public string ComputeTypeName { get; set; }
    public string Region { get; set; }
    public List<AnomalyListItemDto> Alerts { get; set; }= new();
}

/// <summary>Workspace time-series for ApexCharts (interleaved rows).</summary>
public class AnomalyPointDto
{
    /// <summary>
    /// Each series is nullable, so a row can carry some metrics at a timestamp and leave the rest
    /// empty.
    /// </summary>
    public DateTime T { get; set; }
    public decimal? Cpu { get; set; }
    public decimal? Ram { get; set; }
    public decimal? RootFree { get; set; }
    public decimal? UserFree { get; set; }
}

/// <summary>Alert row with timestamp + metric + severity (for chart markers).</summary>
public class AnomalyAlertPointDto
{
    public DateTime T { get; set; }
    public string Metric { get; set; }
    /// <summary>
    /// Severity is nullable here, unlike on list rows, so a marker may have no severity.
    /// </summary>
    public byte? Severity { get; set; }
}

/// <summary>Suppressor list row for the admin table.</summary>
public class AnomalySuppressorListDto
{
    /// <summary>
    /// ExpiresUtc is nullable while CreatedUtc is not, so every rule has a creation time but may
    /// lack an expiry.
    /// </summary>
    public int Id { get; set; }
    public string Metric { get; set; }
    public string InstanceId { get; set; }
    public string Contains { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string Note { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string CreatedBy { get; set; }
}

/// <summary>
/// Only InstanceId is described as required. Metric, Contains, DurationHours and Note are optional,
/// and a null DurationHours means the rule does not expire.
/// </summary>
public class CreateAnomalySuppressorDto
{
    /// <summary>Optional — same as detector Metric or null = any metric for this workspace.</summary>
    public string Metric { get; set; }

    /// <summary>Normalised workspace instance id.</summary>
    public string InstanceId { get; set; }

    /// <summary>Optional — substring matched against the anomaly row.</summary>
    public string Contains { get; set; }

    /// <summary>Optional — Hours until the rule auto-expires. Null = permanent.</summary>
    public int? DurationHours { get; set; }

    /// <summary>Optional — why this rule exists.</summary>
    public string Note { get; set; }

    /// <summary>Anomaly index id being acted on.</summary>
    public long AnomolyId { get; set; }

    /// <summary>Where to redirect after save.</summary>
    public string ReturnUrl { get; set; }
}

public class BulkAnomalyActionRequest
{
    /// <summary>Filter — the presence of a filter property means
    /// "act on rows that match this value".</summary>
    public string Metric { get; set; }
    /// <summary>
    /// Severity and Status are ints here while rows store bytes, so values above 255 can match no
    /// row.
    /// </summary>
    public int? Severity { get; set; }
    public int? Status { get; set; }
    /// <summary>
    /// Both bounds are nullable, so a range may be open on either side.
    /// </summary>
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }

    /// <summary>Where to redirect back after the action completes.</summary>
    public string ReturnUrl { get; set; }
}
