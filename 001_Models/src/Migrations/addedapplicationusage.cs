/*
 * Adds storage for per-run, per-day application focus totals, plus the stored procedure that
 * merges agent snapshots into it. Down removes the procedure and both tables.
 * ApplicationUsageRunDay holds one header row per run and date, with the identity fields and the
 * highest snapshot sequence accepted. ApplicationUsageRunProcess holds one total per process under
 * the same key, with no foreign key between the two tables. The procedure is the write path: it
 * locks the header, rejects an identity change and skips snapshots not newer than the stored
 * sequence. It then merges the JSON process list, keeping the larger total per process.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260918081708_added-application-usage")]
    public partial class addedapplicationusage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema creates dbo only when it is absent; both tables, the index and the
            // procedure are placed in it.
            migrationBuilder.EnsureSchema(
                name: "dbo");

            // Keyed by run and date, so a run that crosses midnight gets a second header row. The
            // procedure writes ComputerName, AgentStartedUtc and IdleThresholdSeconds only when it
            // first inserts the row. Later accepted snapshots change only CapturedUtc,
            // LastSequence and ReceivedUtc. The insert omits ReceivedUtc so this default supplies
            // it, while the update sets it explicitly.
            migrationBuilder.CreateTable(
                name: "ApplicationUsageRunDay",
                schema: "dbo",
                columns: table => new
                {
                    AgentRunId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UsageDate = table.Column<DateTime>(type: "date", nullable: false),
                    Username = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    InstanceId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    ComputerName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    SessionId = table.Column<int>(type: "int", nullable: false),
                    AgentStartedUtc = table.Column<DateTime>(type: "datetime2(3)", nullable: false),
                    CapturedUtc = table.Column<DateTime>(type: "datetime2(3)", nullable: false),
                    LastSequence = table.Column<long>(type: "bigint", nullable: false),
                    IdleThresholdSeconds = table.Column<int>(type: "int", nullable: false),
                    ReceivedUtc = table.Column<DateTime>(type: "datetime2(3)", nullable: false, defaultValueSql: "SYSUTCDATETIME()")
                },
                constraints: table => table.PrimaryKey("PK_ApplicationUsageRunDay", x => new { x.AgentRunId, x.UsageDate }));

            // ProcessName uses a case-insensitive collation, so names differing only in case share
            // one key. The procedure's table variable declares the same collation so its join and
            // NOT EXISTS match these rows. The procedure never deletes rows, so a process absent
            // from a later snapshot keeps its last total. decimal(18,3) holds seconds to the
            // millisecond.
            migrationBuilder.CreateTable(
                name: "ApplicationUsageRunProcess",
                schema: "dbo",
                columns: table => new
                {
                    AgentRunId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UsageDate = table.Column<DateTime>(type: "date", nullable: false),
                    ProcessName = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false, collation: "Latin1_General_100_CI_AS"),
                    FocusSeconds = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_ApplicationUsageRunProcess", x => new { x.AgentRunId, x.UsageDate, x.ProcessName }));

            // Non-unique index for report reads that filter by date first, then by user and
            // instance; the procedure's own lookups go by the primary key columns instead.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationUsageRunDay_Report",
                schema: "dbo",
                table: "ApplicationUsageRunDay",
                columns: new[] { "UsageDate", "Username", "InstanceId" });

            // UPDLOCK with HOLDLOCK locks the key even when no header exists yet, so two
            // concurrent first snapshots for one run and date cannot both insert. Example with
            // LastSequence 7: Sequence 7 or 5 skips all writes and commits, while Sequence 9
            // updates the header and merges. JSON entries "code.exe" 120 and "Code.exe" 95
            // collapse to one item of 120; against a stored 150 the total stays 150. A null
            // ProcessName breaks the NOT NULL key, and that or the 50001 identity error rolls back
            // and rethrows. ComputerName is not part of the identity check.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.UpsertApplicationUsage
    @AgentRunId uniqueidentifier,
    @UsageDate date,
    @Username nvarchar(256),
    @InstanceId nvarchar(100),
    @ComputerName nvarchar(128),
    @SessionId int,
    @AgentStartedUtc datetime2(3),
    @CapturedUtc datetime2(3),
    @Sequence bigint,
    @IdleThresholdSeconds int,
    @ApplicationsJson nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @PreviousSequence bigint;

        SELECT @PreviousSequence = LastSequence
        FROM dbo.ApplicationUsageRunDay WITH (UPDLOCK, HOLDLOCK)
        WHERE AgentRunId = @AgentRunId
          AND UsageDate = @UsageDate;

        -- A run/date must retain the same user and machine identity.
        IF @PreviousSequence IS NOT NULL AND EXISTS
        (
            SELECT 1
            FROM dbo.ApplicationUsageRunDay
            WHERE AgentRunId = @AgentRunId
              AND UsageDate = @UsageDate
              AND
              (
                  Username <> @Username
                  OR InstanceId <> @InstanceId
                  OR SessionId <> @SessionId
              )
        )
        BEGIN
            THROW 50001, 'Usage run identity mismatch.', 1;
        END;

        -- Ignore duplicate or older snapshots.
        IF @PreviousSequence IS NULL
           OR @Sequence > @PreviousSequence
        BEGIN
            IF @PreviousSequence IS NULL
            BEGIN
                INSERT INTO dbo.ApplicationUsageRunDay
                (
                    AgentRunId,
                    UsageDate,
                    Username,
                    InstanceId,
                    ComputerName,
                    SessionId,
                    AgentStartedUtc,
                    CapturedUtc,
                    LastSequence,
                    IdleThresholdSeconds
                )
                VALUES
                (
                    @AgentRunId,
                    @UsageDate,
                    @Username,
                    @InstanceId,
                    @ComputerName,
                    @SessionId,
                    @AgentStartedUtc,
                    @CapturedUtc,
                    @Sequence,
                    @IdleThresholdSeconds
                );
            END;
            ELSE
            BEGIN
                UPDATE dbo.ApplicationUsageRunDay
                SET CapturedUtc = @CapturedUtc,
                    LastSequence = @Sequence,
                    ReceivedUtc = SYSUTCDATETIME()
                WHERE AgentRunId = @AgentRunId
                  AND UsageDate = @UsageDate;
            END;

            DECLARE @Items TABLE
            (
                ProcessName nvarchar(255)
                    COLLATE Latin1_General_100_CI_AS
                    NOT NULL PRIMARY KEY,

                FocusSeconds decimal(18,3) NOT NULL
            );

            INSERT INTO @Items
            (
                ProcessName,
                FocusSeconds
            )
            SELECT
                ProcessName COLLATE Latin1_General_100_CI_AS,
                MAX(FocusSeconds)
            FROM OPENJSON(@ApplicationsJson)
            WITH
            (
                ProcessName nvarchar(255) '$.ProcessName',
                FocusSeconds decimal(18,3) '$.FocusSeconds'
            )
            GROUP BY
                ProcessName COLLATE Latin1_General_100_CI_AS;

            -- Replace cumulative totals, never add them together
            -- or allow an existing total to decrease.
            UPDATE target
            SET FocusSeconds =
                CASE
                    WHEN incoming.FocusSeconds > target.FocusSeconds
                        THEN incoming.FocusSeconds
                    ELSE target.FocusSeconds
                END
            FROM dbo.ApplicationUsageRunProcess AS target
            INNER JOIN @Items AS incoming
                ON incoming.ProcessName = target.ProcessName
            WHERE target.AgentRunId = @AgentRunId
              AND target.UsageDate = @UsageDate;

            -- Insert applications first seen in this snapshot.
            INSERT INTO dbo.ApplicationUsageRunProcess
            (
                AgentRunId,
                UsageDate,
                ProcessName,
                FocusSeconds
            )
            SELECT
                @AgentRunId,
                @UsageDate,
                incoming.ProcessName,
                incoming.FocusSeconds
            FROM @Items AS incoming
            WHERE NOT EXISTS
            (
                SELECT 1
                FROM dbo.ApplicationUsageRunProcess AS target
                WHERE target.AgentRunId = @AgentRunId
                  AND target.UsageDate = @UsageDate
                  AND target.ProcessName = incoming.ProcessName
            );
        END;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0
            ROLLBACK TRANSACTION;

        THROW;
    END CATCH;
END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the procedure first, then the tables in reverse order of creation; every
            // stored usage row is lost and the dbo schema is left in place.
            migrationBuilder.Sql(@"DROP PROCEDURE IF EXISTS dbo.UpsertApplicationUsage;");

            // Process totals are dropped before the header table, mirroring the order in which Up
            // created them.
            migrationBuilder.DropTable(
                name: "ApplicationUsageRunProcess",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "ApplicationUsageRunDay",
                schema: "dbo");
        }
    }
}
