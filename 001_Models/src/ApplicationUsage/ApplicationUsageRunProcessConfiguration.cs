/*
 * Maps per-process focus rows to the dbo table with a composite key and a case-insensitive process
 * name. It bounds FocusSeconds by a check constraint and ties each row to its run-day.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Models.ApplicationUsage;
public class ApplicationUsageRunProcessConfiguration :
    IEntityTypeConfiguration<ApplicationUsageRunProcess>
{
    public void Configure(
        EntityTypeBuilder<ApplicationUsageRunProcess> builder)
    {
        builder.ToTable(
            "ApplicationUsageRunProcess",
            "dbo",
            table =>
            {
                // Rejects any FocusSeconds outside 0 to 86400, the seconds in one day; an insert
                // of 90000, for example, fails at the database.
                table.HasCheckConstraint(
                    "CK_ApplicationUsageRunProcess_Seconds",
                    "[FocusSeconds] BETWEEN 0 AND 86400");
            });

        // One row per process per run-day; a repeated process name must be merged into one total
        // rather than inserted again.
        builder.HasKey(x => new
        {
            x.AgentRunId,
            x.UsageDate,
            x.ProcessName
        })
        .HasName("PK_ApplicationUsageRunProcess");

        builder.Property(x => x.AgentRunId)
            .ValueGeneratedNever();

        builder.Property(x => x.UsageDate)
            .HasColumnType("date");

        // The case-insensitive collation applies to the key, so "App.exe" and "app.exe" for the
        // same run and day collide as duplicates.
        builder.Property(x => x.ProcessName)
            .HasMaxLength(255)
            .UseCollation("Latin1_General_100_CI_AS")
            .IsRequired();

        builder.Property(x => x.FocusSeconds)
            .HasPrecision(18, 3);

        // With NoAction the database does not cascade, so deleting a run-day that still has
        // process rows is rejected by this foreign key.
        builder.HasOne(x => x.RunDay)
            .WithMany(x => x.Processes)
            .HasForeignKey(x => new
            {
                x.AgentRunId,
                x.UsageDate
            })
            .OnDelete(DeleteBehavior.NoAction)
            .HasConstraintName("FK_ApplicationUsageRunProcess_Day");
    }
}
