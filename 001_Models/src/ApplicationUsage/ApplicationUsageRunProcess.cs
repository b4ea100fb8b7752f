/*
 * Holds the focus time for one process within one run-day, linked to its parent
 * ApplicationUsageRunDay through RunDay on the shared run ID and date.
 */
using System;

namespace Models.ApplicationUsage;

public class ApplicationUsageRunProcess
{
   public Guid AgentRunId { get; set; }

    public DateTime UsageDate { get; set; }

    public string ProcessName { get; set; } = string.Empty;

    public decimal FocusSeconds { get; set; }

    public ApplicationUsageRunDay RunDay { get; set; }
}
