/*
 * Defines the transfer shapes for usage reporting. A snapshot carries one agent run's per-process
 * focus totals for a usage date with a sequence number, and an acknowledgement returns run ID,
 * date and sequence.
 */
namespace Models.ApplicationUsage;

public sealed class ApplicationUsageSnapshot
{
    public int SchemaVersion { get; set; } = 1;

    public Guid AgentRunId { get; set; }

    public long Sequence { get; set; }

    public DateTime AgentStartedUtc { get; set; }

    public DateTime CapturedUtc { get; set; }

    /// <summary>
    /// A string here, while ApplicationUsageRunDay stores a DateTime date column, so it must be
    /// parsed before storing.
    /// </summary>
    public string UsageDate { get; set; }

    public string Username { get; set; }

    public string ComputeTypeName { get; set; }

    public string InstanceId { get; set; }

    public int SessionId { get; set; }

    public int IdleThresholdSeconds { get; set; }

    public List<ApplicationUsageTotal> Applications { get; set; } = [];
}

public sealed class ApplicationUsageTotal
{
    public string ProcessName { get; set; }

    /// <summary>
    /// A double here; storage uses decimal(18,3), so values are rounded to milliseconds when
    /// stored.
    /// </summary>
    public double FocusSeconds { get; set; }
}

public sealed class ApplicationUsageAcknowledgement
{
    public Guid AgentRunId { get; set; }

    public string UsageDate { get; set; }

    public long Sequence { get; set; }
}
