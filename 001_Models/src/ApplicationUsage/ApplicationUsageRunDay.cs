/*
 * Maps one agent run's usage for one calendar day to the ApplicationUsageRunDay table, keyed by
 * run ID and date, with per-process focus totals in Processes. The configuration fixes column
 * types and lengths, leaves key values to the caller, and lets the database stamp ReceivedUtc. It
 * also adds a reporting index on date, user and instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Models.ApplicationUsage;

public class ApplicationUsageRunDay
{
    public Guid AgentRunId { get; set; }

    public DateTime UsageDate { get; set; }

    public string Username { get; set; } = string.Empty;

    public string InstanceId { get; set; } = string.Empty;

    public string ComputerName { get; set; } = string.Empty;

    public int SessionId { get; set; }

    public DateTime AgentStartedUtc { get; set; }

    public DateTime CapturedUtc { get; set; }

    public long LastSequence { get; set; }

    public int IdleThresholdSeconds { get; set; }

    public DateTime ReceivedUtc { get; set; }

    public ICollection<ApplicationUsageRunProcess> Processes { get; set; }
        = new List<ApplicationUsageRunProcess>();
}
public class ApplicationUsageRunDayConfiguration
    : IEntityTypeConfiguration<ApplicationUsageRunDay>
{
    public void Configure(
        EntityTypeBuilder<ApplicationUsageRunDay> builder)
    {
        builder.ToTable("ApplicationUsageRunDay", "dbo");

        // One row per run per day, so a run that spans midnight produces two rows;
        // ApplicationUsageRunProcess rows point at this pair.
        builder.HasKey(x => new
        {
            x.AgentRunId,
            x.UsageDate
        })
        .HasName("PK_ApplicationUsageRunDay");

        // EF never generates this value, so the caller must set the run's Guid before saving.
        builder.Property(x => x.AgentRunId)
            .ValueGeneratedNever();

        // The SQL date type keeps only the calendar day, so any time of day in UsageDate is
        // dropped on save.
        builder.Property(x => x.UsageDate)
            .HasColumnType("date");

        builder.Property(x => x.Username)
            .HasMaxLength(256)
            .IsRequired();

        builder.Property(x => x.InstanceId)
            .HasMaxLength(100)
            .IsRequired();

        builder.Property(x => x.ComputerName)
            .HasMaxLength(128)
            .IsRequired();

        // datetime2(3) stores millisecond precision, so finer ticks are rounded away.
        builder.Property(x => x.AgentStartedUtc)
            .HasColumnType("datetime2(3)");

        builder.Property(x => x.CapturedUtc)
            .HasColumnType("datetime2(3)");

        // When ReceivedUtc is left at default(DateTime), EF omits it on insert and SQL Server
        // fills in SYSUTCDATETIME().
        builder.Property(x => x.ReceivedUtc)
            .HasColumnType("datetime2(3)")
            .HasDefaultValueSql("SYSUTCDATETIME()");

        builder.HasIndex(x => new
        {
            x.UsageDate,
            x.Username,
            x.InstanceId
        })
        .HasDatabaseName("IX_ApplicationUsageRunDay_Report");
    }
}
