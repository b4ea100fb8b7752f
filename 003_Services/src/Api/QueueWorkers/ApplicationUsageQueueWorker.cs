/*
 * Persists application usage snapshots collected by ChannelBatchWorker through a stored procedure,
 * one snapshot per call. ValidateSnapshot checks each snapshot, and FlushBatchAsync uses it to
 * skip invalid ones. SaveAsync, which can also be called directly, validates again, serializes the
 * application totals to JSON and runs the upsert in a new context of its own. It then returns an
 * acknowledgement built from the snapshot's run id, date string and sequence.
 */
using Microsoft.EntityFrameworkCore;
using Models.ApplicationUsage;
using Models.Context;
using Services.BatchChannelWorker;
using System.Globalization;
using System.Text.Json;

namespace Services.Api.QueueWorkers
{
    public class ApplicationUsageQueueWorker : ChannelBatchWorker<ApplicationUsageSnapshot>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public override string Name => "ApplicationUsage";

        public ApplicationUsageQueueWorker(
            BatchingChannelQueue<ApplicationUsageSnapshot> queue,
            IDbContextFactory<WsmContext> contextFactory)
            : base(queue)
        {
            _contextFactory = contextFactory;
        }

        protected override async Task FlushBatchAsync(
            List<ApplicationUsageSnapshot> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Snapshots are saved one by one, each with its own context. A snapshot that fails
            // validation is skipped; any other exception stops the rest of the batch, and the base
            // class counts the whole batch as failed.
            foreach (var snapshot in batch)
            {
                try
                {
                    // SaveAsync repeats this check and would throw its ArgumentException out of
                    // the loop, so checking here first lets one bad snapshot be dropped without
                    // ending the batch.
                    ValidateSnapshot(snapshot);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                await SaveAsync(snapshot, cancellationToken);
            }
        }

        /// <summary>
        /// Throws ArgumentException if the snapshot fails validation; the acknowledgement echoes
        /// the caller's UsageDate string, not the parsed value.
        /// </summary>
        public async Task<ApplicationUsageAcknowledgement> SaveAsync(ApplicationUsageSnapshot snapshot, CancellationToken cancellationToken = default)
        {
            var usageDate = ValidateSnapshot(snapshot);
            // A null naming policy writes the property names exactly as they are declared on the
            // application type.
            var applicationsJson = JsonSerializer.Serialize(snapshot.Applications, new JsonSerializerOptions { PropertyNamingPolicy = null });

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // EF Core turns each interpolated value into a SQL parameter rather than pasting it
            // into the text; @ComputerName receives ComputeTypeName and @UsageDate the parsed
            // date.
            await context.Database.ExecuteSqlInterpolatedAsync($@"EXEC dbo.UpsertApplicationUsage
    @AgentRunId = {snapshot.AgentRunId},
    @UsageDate = {usageDate},
    @Username = {snapshot.Username},
    @InstanceId = {snapshot.InstanceId},
    @ComputerName = {snapshot.ComputeTypeName},
    @SessionId = {snapshot.SessionId},
    @AgentStartedUtc = {snapshot.AgentStartedUtc},
    @CapturedUtc = {snapshot.CapturedUtc},
    @Sequence = {snapshot.Sequence},
    @IdleThresholdSeconds = {snapshot.IdleThresholdSeconds},
    @ApplicationsJson = {applicationsJson}", cancellationToken);

            return new ApplicationUsageAcknowledgement
            {
                AgentRunId = snapshot.AgentRunId,
                UsageDate = snapshot.UsageDate,
                Sequence = snapshot.Sequence
            };
        }

        /// <summary>
        /// Returns the parsed usage date and throws ArgumentException at the first rule that fails,
        /// so the message only names the first problem found.
        /// </summary>
        private static DateTime ValidateSnapshot(ApplicationUsageSnapshot snapshot)
        {
            if (snapshot is null)
                throw new ArgumentException("Snapshot is required.");

            // Only schema version 1 is accepted, and the sequence must be at least 1.
            if (snapshot.SchemaVersion != 1 || snapshot.AgentRunId == Guid.Empty || snapshot.Sequence <= 0)
                throw new ArgumentException("Invalid schema version, agent run ID or sequence.");

            // The date string must match the format exactly, with no time part; the parsed value
            // is midnight with an Unspecified kind.
            if (!DateTime.TryParseExact(snapshot.UsageDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var usageDate))
                throw new ArgumentException("UsageDate must be in yyyy-MM-dd format.");

            if (!ValidText(snapshot.Username, 256) || !ValidText(snapshot.InstanceId, 100) ||
                !ValidText(snapshot.ComputeTypeName, 128))
                throw new ArgumentException("Invalid username, resource ID or computer name.");

            if (snapshot.SessionId <= 0 || snapshot.IdleThresholdSeconds <= 0)
                throw new ArgumentException("Invalid session ID or idle threshold.");

            // DateTime comparisons ignore Kind and compare ticks. For an agent started at 23:00 on
            // one day and captured at 01:00 the next, either of those two days is accepted as the
            // usage date.
            if (snapshot.AgentStartedUtc.Kind != DateTimeKind.Utc ||
                snapshot.CapturedUtc.Kind != DateTimeKind.Utc ||
                snapshot.CapturedUtc < snapshot.AgentStartedUtc ||
                usageDate < snapshot.AgentStartedUtc.Date || usageDate > snapshot.CapturedUtc.Date)
                throw new ArgumentException("Invalid UTC timestamps or usage date.");

            // The Count checks run after the null check, so a null list is rejected by the same
            // rule as an empty one or one with more than 512 entries.
            if (snapshot.Applications is null || snapshot.Applications.Count == 0 || snapshot.Applications.Count > 512)
                throw new ArgumentException("Between 1 and 512 application totals are required.");

            // Each focus value must be a finite number of seconds from 0 to 86400, which rules out
            // NaN and infinities before they can reach the sum below.
            if (snapshot.Applications.Any(application =>
                    application is null || !ValidText(application.ProcessName, 255) ||
                    double.IsNaN(application.FocusSeconds) || double.IsInfinity(application.FocusSeconds) ||
                    application.FocusSeconds < 0 || application.FocusSeconds > 86400))
                throw new ArgumentException("Invalid application name or focus duration.");

            // Names are compared ignoring case, so two entries whose names differ only in letter
            // case count as duplicates and reject the snapshot.
            if (snapshot.Applications.Select(application => application.ProcessName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != snapshot.Applications.Count)
                throw new ArgumentException("Duplicate application names are not allowed.");

            // The sum is checked apart from the per-entry limit: two entries of 50000 seconds each
            // pass one by one but total 100000, which is over 86400.
            if (snapshot.Applications.Sum(application => application.FocusSeconds) > 86400)
                throw new ArgumentException("Total focus duration cannot exceed 24 hours per date.");

            return usageDate;
        }

        /// <summary>
        /// True only for text that is not null, empty or all whitespace and is no longer than
        /// maximumLength characters.
        /// </summary>
        private static bool ValidText(string? value, int maximumLength) =>
            !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength;
    }
}
