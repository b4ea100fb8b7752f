/*
 * Describes application crash reports. A container wraps a list of records, and each record covers
 * one crash over a time window. A record holds user and instance attribution, the faulting
 * application and module, the exception code and offset, process identity, and the count and IDs
 * of the source events it was built from.
 */
using System.ComponentModel.DataAnnotations;

namespace Models.ApplicationCrashes;

public class ApplicationCrashContainer
{
    public List<ApplicationCrashRecord> ApplicationCrashes { get; set; }
}

public sealed class ApplicationCrashRecord
{
    [Key]
    public Guid CrashId { get; set; } = Guid.NewGuid();

    public string UserId { get; set; }

    public string Username { get; set; }

    public string InstanceId { get; set; } = "";

    public int? WindowsSessionId { get; set; }

    public DateTime WindowStartUtc { get; set; }

    public DateTime WindowEndUtc { get; set; }

    public DateTime FirstEventUtc { get; set; }

    public DateTime LastEventUtc { get; set; }

    public string ComputerName { get; set; } = "";

    public string InstanceIdSource { get; set; } = "";

    public string UserAttribution { get; set; } = "Unknown";

    public string ApplicationName { get; set; } = "";

    public string ApplicationVersion { get; set; }

    public string ApplicationPath { get; set; }

    public string FaultingModule { get; set; }

    public string FaultingModuleVersion { get; set; }

    public string ExceptionCode { get; set; }

    public string FaultOffset { get; set; }

    /// <summary>
    /// Provider and EventId fall back to "Application Error" and 1000 whenever the sender leaves
    /// them unset.
    /// </summary>
    public string Provider { get; set; } = "Application Error";

    public int EventId { get; set; } = 1000;

    public int? ProcessId { get; set; }

    public long? ProcessCreationFileTimeUtc { get; set; }

    public Guid? ReportId { get; set; }

    /// <summary>
    /// Starts at 1 while EventRecordIds starts empty; the count is a separate value and is not
    /// derived from the list length.
    /// </summary>
    public int SourceEventCount { get; set; } = 1;

    public List<long> EventRecordIds { get; set; } = [];
}
