/*
 * Creates two SQL Server tables for per-run daily application usage: a day total and its
 * per-process focus seconds, linked by a composite foreign key. Two INSTEAD OF INSERT triggers let
 * rows through only when the process seconds for a run and date add up to the day's total. When
 * they don't, the insert is dropped without an error. The process trigger needs the day row to
 * exist, so callers must insert the day row first and then all process rows of that day in one
 * statement.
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
            // One row per agent run and calendar date; the composite key allows a run at most one
            // total per day, and TotalSeconds is the value the process rows must sum to.
            migrationBuilder.CreateTable(name: "ApplicationUsageRunDay", columns: table => new { AgentRunId = table.Column<int>(type: "int", nullable: false), UsageDate = table.Column<DateOnly>(type: "date", nullable: false), TotalSeconds = table.Column<int>(type: "int", nullable: false) }, constraints: table =>
                {
                    // This key pair is the principal side of FK_ApplicationUsageRunProcess_Day, so
                    // process rows can only point at a run and date that exist here.
                    table.PrimaryKey("PK_ApplicationUsageRunDay", x => new { x.AgentRunId, x.UsageDate });
                });

            // ProcessName is capped at 128 characters and is part of the key, so each process
            // appears at most once per run and date and its seconds must already be combined into
            // one row.
            migrationBuilder.CreateTable(name: "ApplicationUsageRunProcess", columns: table => new { AgentRunId = table.Column<int>(type: "int", nullable: false), UsageDate = table.Column<DateOnly>(type: "date", nullable: false), ProcessName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false), FocusSeconds = table.Column<int>(type: "int", nullable: false) }, constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationUsageRunProcess", x => new { x.AgentRunId, x.UsageDate, x.ProcessName });
                    // 86400 is the number of seconds in a day, so one process can claim between
                    // zero and a whole day of focus.
                    table.CheckConstraint("CK_ApplicationUsageRunProcess_Seconds", "[FocusSeconds] BETWEEN 0 AND 86400");
                    // NoAction on delete means a day row cannot be removed while process rows
                    // still reference it, so process rows have to be deleted first.
                    table.ForeignKey(name: "FK_ApplicationUsageRunProcess_Day", columns: x => new { x.AgentRunId, x.UsageDate }, principalTable: "ApplicationUsageRunDay", principalColumns: new[] { "AgentRunId", "UsageDate" }, principalSchema: "dbo", onUpdate: ReferentialAction.NoAction, onDelete: ReferentialAction.NoAction);
                });

            // Groups the inserted rows by run and date and sums their FocusSeconds. If any group
            // has no day row or its sum differs from TotalSeconds, RETURN skips the whole batch,
            // even groups that matched, and no error is raised. Example: a day total of 300
            // accepts a batch of 120 and 180 but drops 120 and 170. Only the inserted batch is
            // summed, not rows already stored. The inner INSERT does not fire this trigger again,
            // since SQL Server does not recurse an INSTEAD OF trigger on its own table.
            migrationBuilder.Sql("""
                CREATE TRIGGER TR_ApplicationUsageRunProcess_DelayInsert
                ON ApplicationUsageRunProcess
                INSTEAD OF INSERT
                AS
                    DECLARE @missingCnt INT;
                    SET @missingCnt = (
                        SELECT COUNT(0) FROM
                        (
                            SELECT
                                AgentRunId,
                                UsageDate, SUM(iusp.FocusSeconds) ActTotalSeconds
                            FROM
                                inserted iusp
                            GROUP BY
                                AgentRunId,
                                UsageDate
                        ) iusp
                        LEFT JOIN ApplicationUsageRunDay usd
                        ON iusp.AgentRunId = usd.AgentRunId
                        AND iusp.UsageDate = usd.UsageDate
                        WHERE
                            usd.TotalSeconds IS NULL
                            OR usd.TotalSeconds <> iusp.ActTotalSeconds
                    );
                    IF(@missingCnt > 0)
                    BEGIN
                        RETURN;
                    END
                    INSERT INTO ApplicationUsageRunProcess
                    (
                        AgentRunId,
                        UsageDate,
                        ProcessName,
                        FocusSeconds
                    )
                    SELECT
                        AgentRunId,
                        UsageDate,
                        ProcessName,
                        FocusSeconds
                    FROM inserted
                """);

            // If process rows for the same run and date already exist, a day row is kept only if
            // their FocusSeconds add up to exactly its TotalSeconds. A day with no process rows
            // gives a NULL sum, so it is accepted and its process rows are checked on insert.
            migrationBuilder.Sql("""
                CREATE TRIGGER TR_ApplicationUsageRunDay_DelayInsert
                ON ApplicationUsageRunDay
                INSTEAD OF INSERT
                AS
                    DECLARE @missingCnt INT;
                    SET @missingCnt = (
                        SELECT COUNT(0) FROM
                        (
                            SELECT
                                AgentRunId,
                                UsageDate, TotalSeconds
                            FROM
                                inserted iusd
                        ) iusd
                        LEFT JOIN (
                            SELECT
                                AgentRunId,
                                UsageDate, SUM(usp.FocusSeconds) ActTotalSeconds
                            FROM
                                ApplicationUsageRunProcess usp
                            GROUP BY
                                AgentRunId,
                                UsageDate
                        ) usp
                        ON usp.AgentRunId = iusd.AgentRunId
                        AND usp.UsageDate = iusd.UsageDate
                        WHERE
                            usp.ActTotalSeconds IS NOT NULL
                            AND iusd.TotalSeconds <> usp.ActTotalSeconds
                    );
                    IF(@missingCnt > 0)
                    BEGIN
                        RETURN;
                    END
                    INSERT INTO ApplicationUsageRunDay
                    (
                        AgentRunId,
                        UsageDate,
                        TotalSeconds
                    )
                    SELECT
                        AgentRunId,
                        UsageDate,
                        TotalSeconds
                    FROM inserted
                """);
        }
    }
}
