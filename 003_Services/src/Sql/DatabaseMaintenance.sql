/*
    WSM weekly index and statistics maintenance (SQL Server, one T-SQL batch).
    Run it first with @Execute = 0: it only returns the index plan, the statistics plan and the
    command log. With @Execute = 1 it runs the planned commands, starts none after @MaxMinutes or
    @MaxErrors failures, and ends with an error if any command failed or was skipped.
*/
SET NOCOUNT ON;

DECLARE @ExpectedDatabase sysname = N'PortalCore'; -- the WSM application database
DECLARE @Execute bit = 0;                          -- 0: preview only, 1: run the commands
DECLARE @ReorganizeThreshold float = 10.0;         -- fragmentation (%) from which an index is reorganised
DECLARE @RebuildThreshold float = 30.0;            -- fragmentation (%) from which an online rebuild is tried
DECLARE @TryOnlineRebuild bit = 0;                 -- 1 only where the edition rebuilds online; offline rebuilds never run
DECLARE @MinPageCount bigint = 1000;               -- smaller indexes are skipped
DECLARE @MaxPartitionMB bigint = 51200;            -- larger partitions are flagged for review
DECLARE @StatisticsModifiedPercent float = 10.0;   -- statistics with this share of rows modified are updated
DECLARE @MaxMinutes int = 60;                      -- no command starts after this
DECLARE @MaxErrors int = 5;                        -- no command starts after this many failures

DECLARE @CurrentDatabase sysname = DB_NAME();
IF @CurrentDatabase <> @ExpectedDatabase
BEGIN
    RAISERROR(N'Connected to %s, not %s: select the WSM database or set @ExpectedDatabase.', 16, 1, @CurrentDatabase, @ExpectedDatabase);
    RETURN;
END;

DECLARE @Plan TABLE (Id int IDENTITY PRIMARY KEY, Kind varchar(10), ObjectName nvarchar(300), ItemName sysname NULL,
    PartitionNumber int NULL, Partitioned bit NULL, Fragmentation float NULL, PageCount bigint NULL, Operation varchar(20), Command nvarchar(max) NULL);
DECLARE @Log TABLE (PlanId int, StartTime datetime2 NULL, EndTime datetime2 NULL, Outcome varchar(10), Message nvarchar(4000) NULL);

INSERT @Plan (Kind, ObjectName, ItemName, PartitionNumber, Partitioned, Fragmentation, PageCount, Operation)
SELECT 'INDEX', QUOTENAME(s.name) + N'.' + QUOTENAME(o.name), i.name, ps.partition_number,
       CASE WHEN (SELECT COUNT(*) FROM sys.partitions p WHERE p.object_id = i.object_id AND p.index_id = i.index_id) > 1 THEN 1 ELSE 0 END,
       ps.avg_fragmentation_in_percent, ps.page_count,
       CASE
           WHEN ps.avg_fragmentation_in_percent < @ReorganizeThreshold THEN 'NONE'
           WHEN ps.page_count < @MinPageCount THEN 'SKIPPED'
           WHEN ps.page_count / 128 > @MaxPartitionMB THEN 'REVIEW'
           WHEN ps.avg_fragmentation_in_percent >= @RebuildThreshold AND @TryOnlineRebuild = 1 THEN 'REBUILD ONLINE'
           WHEN i.allow_page_locks = 1 THEN 'REORGANIZE'
           ELSE 'REVIEW'
       END
FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ps
JOIN sys.indexes i ON i.object_id = ps.object_id AND i.index_id = ps.index_id
JOIN sys.objects o ON o.object_id = i.object_id
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.is_ms_shipped = 0 AND i.is_disabled = 0 AND i.is_hypothetical = 0
  AND ps.index_type_desc IN ('CLUSTERED INDEX', 'NONCLUSTERED INDEX') AND ps.alloc_unit_type_desc = 'IN_ROW_DATA';

UPDATE @Plan
SET Command = N'ALTER INDEX ' + QUOTENAME(ItemName) + N' ON ' + ObjectName
    + CASE Operation WHEN 'REORGANIZE' THEN N' REORGANIZE' ELSE N' REBUILD' END
    + CASE WHEN Partitioned = 1 THEN N' PARTITION = ' + CAST(PartitionNumber AS nvarchar(10)) ELSE N'' END
    + CASE Operation WHEN 'REBUILD ONLINE' THEN N' WITH (ONLINE = ON)' ELSE N'' END
WHERE Operation IN ('REORGANIZE', 'REBUILD ONLINE');

INSERT @Plan (Kind, ObjectName, ItemName, Operation, Command)
SELECT 'STATISTICS', QUOTENAME(s.name) + N'.' + QUOTENAME(o.name), st.name, 'UPDATE',
       N'UPDATE STATISTICS ' + QUOTENAME(s.name) + N'.' + QUOTENAME(o.name) + N' ' + QUOTENAME(st.name)
FROM sys.stats st
JOIN sys.objects o ON o.object_id = st.object_id
JOIN sys.schemas s ON s.schema_id = o.schema_id
CROSS APPLY sys.dm_db_stats_properties(st.object_id, st.stats_id) sp
WHERE o.is_ms_shipped = 0 AND o.type = 'U' AND sp.rows > 0
  AND sp.modification_counter * 100.0 / sp.rows >= @StatisticsModifiedPercent;

-- The index plan and the statistics plan.
SELECT ObjectName, ItemName AS IndexName, PartitionNumber, Fragmentation, PageCount, Operation, Command
FROM @Plan WHERE Kind = 'INDEX' AND Operation <> 'NONE' ORDER BY Fragmentation DESC;
SELECT ObjectName, ItemName AS StatisticsName, Command FROM @Plan WHERE Kind = 'STATISTICS' ORDER BY ObjectName, ItemName;

DECLARE @Started datetime2 = SYSDATETIME(), @Errors int = 0, @Skipped int = 0, @Id int, @Command nvarchar(max), @At datetime2;
IF @Execute = 1
BEGIN
    DECLARE commands CURSOR LOCAL FAST_FORWARD FOR
        SELECT Id, Command FROM @Plan WHERE Command IS NOT NULL ORDER BY CASE Kind WHEN 'INDEX' THEN 0 ELSE 1 END, Id;
    OPEN commands;
    FETCH NEXT FROM commands INTO @Id, @Command;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        IF DATEDIFF(MINUTE, @Started, SYSDATETIME()) >= @MaxMinutes OR @Errors >= @MaxErrors
        BEGIN
            INSERT @Log (PlanId, Outcome, Message) VALUES (@Id, 'SKIPPED', N'The time or error budget was exhausted.');
            SET @Skipped += 1;
        END
        ELSE
        BEGIN
            SET @At = SYSDATETIME();
            BEGIN TRY
                EXEC sys.sp_executesql @Command;
                INSERT @Log (PlanId, StartTime, EndTime, Outcome) VALUES (@Id, @At, SYSDATETIME(), 'DONE');
            END TRY
            BEGIN CATCH
                SET @Errors += 1;
                INSERT @Log (PlanId, StartTime, EndTime, Outcome, Message) VALUES (@Id, @At, SYSDATETIME(), 'FAILED', ERROR_MESSAGE());
            END CATCH
        END
        FETCH NEXT FROM commands INTO @Id, @Command;
    END
    CLOSE commands;
    DEALLOCATE commands;
END;

-- The command log (no outcome in a preview).
SELECT p.Kind, p.ObjectName, p.ItemName, p.Command, l.Outcome, l.StartTime, l.EndTime, l.Message
FROM @Plan p LEFT JOIN @Log l ON l.PlanId = p.Id
WHERE p.Command IS NOT NULL ORDER BY p.Id;

IF @Errors > 0 OR @Skipped > 0
    RAISERROR(N'Maintenance ended with %d failed and %d skipped command(s): review the command log.', 16, 1, @Errors, @Skipped);
