/*
 * Reshapes the SQL Server schema behind WsmContext through Entity Framework Core's migration
 * builder. Up caps several unbounded text columns, adds one nullable column, and adds nonclustered
 * indexes, most of them keyed on a time column followed by Id. Down undoes each step. Up drops
 * three existing indexes first and creates reworked versions of them later, while Down drops the
 * new indexes before rebuilding the three old ones. In both directions the steps are ordered so
 * that no column is altered while an index created here still keys on it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260225134103_WSM-Index-Optimisation")]
    public partial class WSMIndexOptimisation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These three indexes are replaced further down with a different key shape. The
            // BucketFileIdentifier index gains Id as a second key. The Hours and DorlafenHours
            // keys swap to lead with WorkSpaceDirectoryId. The drops come first so that old and
            // new definitions never coexist.
            migrationBuilder.DropIndex(
                name: "IX_WorkspacesWebLogs_BucketFileIdentifier",
                table: "WorkspacesWebLogs");

            migrationBuilder.DropIndex(
                name: "IX_DorlafenHours_WorkspaceID_WorkSpaceDirectoryId",
                table: "DorlafenHours");

            migrationBuilder.DropIndex(
                name: "IX_Hours_WorkspaceID_WorkSpaceDirectoryId",
                table: "Hours");

            // Narrowing from nvarchar(max) to nvarchar(250) makes this ALTER fail under SQL
            // Server's default settings if any stored TenantId is longer than 250 characters, so
            // such values must be dealt with before Up runs.
            migrationBuilder.AlterColumn<string>(
                name: "TenantId",
                table: "DirectoryWorkspaces",
                type: "nvarchar(250)",
                maxLength: 250,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // New nullable column with no default, so every existing CustomSettings row reads NULL
            // here until it is written; values are capped at 100 characters.
            migrationBuilder.AddColumn<string>(
                name: "RdsDatabaseName",
                table: "CustomSettings",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            // Same length rule as TenantId: a stored Unit value over 250 characters stops the
            // alter. Unit is only an included column of the covering index created below, never a
            // key.
            migrationBuilder.AlterColumn<string>(
                name: "Unit",
                table: "AnomalyMetricAggregates",
                type: "nvarchar(250)",
                maxLength: 250,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // MetricName drops to 32 characters, the tightest cap in this migration, and every
            // existing name must fit. SQL Server cannot use an nvarchar(max) column as an index
            // key, and MetricName becomes the second key of the composite AnomalyMetricAggregates
            // index below, so this alter has to run before that index is created.
            migrationBuilder.AlterColumn<string>(
                name: "MetricName",
                table: "AnomalyMetricAggregates",
                type: "nvarchar(32)",
                maxLength: 32,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // InstanceId is capped for the same reason, since two AnomalyMetricAggregates indexes
            // below key on it. At 250 characters it takes up to 500 bytes of key space, and
            // MetricName adds 64. That makes 564 bytes before WindowStartUtc, against SQL Server's
            // 1,700-byte limit for nonclustered keys.
            migrationBuilder.AlterColumn<string>(
                name: "InstanceId",
                table: "AnomalyMetricAggregates",
                type: "nvarchar(250)",
                maxLength: 250,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // GroupName gets the widest cap here, 500 characters. No index in this migration uses
            // it, so this change only limits stored length.
            migrationBuilder.AlterColumn<string>(
                name: "GroupName",
                table: "AdGroups",
                type: "nvarchar(500)",
                maxLength: 500,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // Leading with LogDateTime lets a purge find rows older than a cutoff with a range
            // seek instead of a table scan. The trailing Id puts rows that share a timestamp in Id
            // order, which gives batched deletes a stable sequence.
            migrationBuilder.CreateIndex(
                name: "IX_WsmLogs_Purge",
                table: "WsmLogs",
                columns: new[] { "LogDateTime", "Id" })
                .Annotation("SqlServer:Clustered", false);

            // Same purge shape, keyed on Timestamp. WorkspacesWebLogs also gets the
            // BucketFileIdentifier index next, so every write to this table now maintains both.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebLog_Purge",
                table: "WorkspacesWebLogs",
                columns: new[] { "Timestamp", "Id" })
                .Annotation("SqlServer:Clustered", false);

            // Replaces the single-column BucketFileIdentifier index dropped at the start of Up.
            // With Id as a second key, the rows for one identifier sit in Id order, so a lookup
            // can read their Ids from the index already sorted.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebLogs_BucketFileIdentifier_Id",
                table: "WorkspacesWebLogs",
                columns: new[] { "BucketFileIdentifier", "Id" })
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceStatsAgg15_Purge",
                table: "WorkspaceStatsAgg15",
                columns: new[] { "CreatedUtc", "Id" })
                .Annotation("SqlServer:Clustered", false);

            // This table's purge column is BaselineUtc, so deletes by age have to filter on
            // BaselineUtc to use this index.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceStartupMetric_Purge",
                table: "WorkspaceStartupMetrics",
                columns: new[] { "BaselineUtc", "Id" })
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_WorkSpaceProcess_Purge",
                table: "WorkspaceProcesses",
                columns: new[] { "CreatedDate", "Id" })
                .Annotation("SqlServer:Clustered", false);

            // Covering index for per-instance latency. A query that filters on one InstanceId and
            // a TimestampUtc range, and reads only AverageLatencyMs, is answered from this index
            // alone because INCLUDE stores that column in the leaf rows. For example, one
            // instance's averages over the last hour become a single range seek.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceLatency_InstanceId_TimestampUtc",
                table: "WorkspaceLatencys",
                columns: new[] { "InstanceId", "TimestampUtc" })
                .Annotation("SqlServer:Clustered", false)
                .Annotation("SqlServer:Include", new[] { "AverageLatencyMs" });

            // WorkspaceLatencys gains three indexes in this migration. This one serves purges by
            // TimestampUtc and the other two serve reads by InstanceId or WorkspaceId. Every
            // insert or delete on the table updates all three.
            migrationBuilder.CreateIndex(
                name: "IX_WorkSpaceLatency_Purge",
                table: "WorkspaceLatencys",
                columns: new[] { "TimestampUtc", "Id" })
                .Annotation("SqlServer:Clustered", false);

            // Same covering shape as the InstanceId index but keyed by WorkspaceId, so
            // per-workspace latency reads also avoid base-table lookups.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceLatencys_WorkspaceId_TimestampUtc",
                table: "WorkspaceLatencys",
                columns: new[] { "WorkspaceId", "TimestampUtc" })
                .Annotation("SqlServer:Clustered", false)
                .Annotation("SqlServer:Include", new[] { "AverageLatencyMs" });

            // Unlike most purge indexes here, this one keys on UpdatedUtc alone, as does the
            // CohortBands index below.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceBaseline_Purge",
                table: "WorkspaceBaselines",
                column: "UpdatedUtc")
                .Annotation("SqlServer:Clustered", false);

            // Purge index keyed on Updatetime then id, spelled as in the Stats table's own
            // columns.
            migrationBuilder.CreateIndex(
                name: "IX_Stats_Purge",
                table: "Stats",
                columns: new[] { "Updatetime", "id" })
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_RateExceededLog_Purge",
                table: "RateExceededLogs",
                columns: new[] { "TimeStamp", "Id" })
                .Annotation("SqlServer:Clustered", false);

            // Replaces the dropped DorlafenHours index, with the same two columns in reverse
            // order. A seek on WorkSpaceDirectoryId alone can now use it, as can a seek on both
            // columns.
            migrationBuilder.CreateIndex(
                name: "IX_DorlafenHours_WorkSpaceDirectoryId_WorkspaceID",
                table: "DorlafenHours",
                columns: new[] { "WorkSpaceDirectoryId", "WorkspaceID" })
                .Annotation("SqlServer:Clustered", false);

            // Serves reads of Hours that filter on Directory and a DateFetched range and need only
            // the four included columns. For example, summing BillableHours per WorkspaceID for
            // one directory over a month never touches the base table.
            migrationBuilder.CreateIndex(
                name: "IX_Hours_Directory_DateFetched",
                table: "Hours",
                columns: new[] { "Directory", "DateFetched" })
                .Annotation("SqlServer:Clustered", false)
                .Annotation("SqlServer:Include", new[] { "WorkspaceID", "AccountId", "BillableHours", "WorkSpaceDirectoryId" });

            // Same key order as the DorlafenHours index above. Queries filtering only on
            // WorkspaceID lose the seek the dropped index gave them.
            migrationBuilder.CreateIndex(
                name: "IX_Hours_WorkSpaceDirectoryId_WorkspaceID",
                table: "Hours",
                columns: new[] { "WorkSpaceDirectoryId", "WorkspaceID" })
                .Annotation("SqlServer:Clustered", false);

            // Single-column lookup index. ComputerName's type is not changed by this migration, so
            // its current type must already be usable as an index key.
            migrationBuilder.CreateIndex(
                name: "IX_DirectoryWorkspaces_ComputerName",
                table: "DirectoryWorkspaces",
                column: "ComputerName")
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_DirectoryWorkspaces_Username",
                table: "DirectoryWorkspaces",
                column: "Username")
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_ComputeAlert_Purge",
                table: "ComputeAlerts",
                columns: new[] { "AlertTime", "Id" })
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_CohortBand_Purge",
                table: "CohortBands",
                column: "UpdatedUtc")
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_AnomalyMetricAggregated_CreatedUtc",
                table: "AnomalyMetricAggregates",
                column: "CreatedUtc")
                .Annotation("SqlServer:Clustered", false);

            // Equality on InstanceId and MetricName, then a range on WindowStartUtc, forms one
            // contiguous seek. The INCLUDE list copies every listed value column into the index,
            // ExtraJson and Unit among them, so reading a whole aggregate for such a query needs
            // no base-table lookup. The cost is storing those columns a second time.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyMetricAggregated_Instance_Metric_WindowStartUtc",
                table: "AnomalyMetricAggregates",
                columns: new[] { "InstanceId", "MetricName", "WindowStartUtc" })
                .Annotation("SqlServer:Clustered", false)
                .Annotation("SqlServer:Include", new[] { "Id", "CreatedUtc", "Delta", "ExtraJson", "Max", "Min", "P50", "P90", "P95", "P99", "SampleCount", "Sum", "Unit" });

            // InstanceId alone; it also leads the composite index above. Both indexes depend on
            // InstanceId having been capped earlier in Up.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyMetricAggregated_InstanceId",
                table: "AnomalyMetricAggregates",
                column: "InstanceId")
                .Annotation("SqlServer:Clustered", false);

            // AnomalyAlerts.InstanceId is not altered here, so its existing type must already
            // allow it to be an index key.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyAlert_InstanceId",
                table: "AnomalyAlerts",
                column: "InstanceId")
                .Annotation("SqlServer:Clustered", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every index Up created before any column is widened back to
            // nvarchar(max). SQL Server refuses to alter a column that an index still keys on, so
            // reversing this order would make the InstanceId and MetricName alters fail.
            migrationBuilder.DropIndex(
                name: "IX_WsmLogs_Purge",
                table: "WsmLogs");

            migrationBuilder.DropIndex(
                name: "IX_WorkspacesWebLog_Purge",
                table: "WorkspacesWebLogs");

            migrationBuilder.DropIndex(
                name: "IX_WorkspacesWebLogs_BucketFileIdentifier_Id",
                table: "WorkspacesWebLogs");

            migrationBuilder.DropIndex(
                name: "IX_WorkspaceStatsAgg15_Purge",
                table: "WorkspaceStatsAgg15");

            migrationBuilder.DropIndex(
                name: "IX_WorkspaceStartupMetric_Purge",
                table: "WorkspaceStartupMetrics");

            migrationBuilder.DropIndex(
                name: "IX_WorkSpaceProcess_Purge",
                table: "WorkspaceProcesses");

            migrationBuilder.DropIndex(
                name: "IX_WorkspaceLatency_InstanceId_TimestampUtc",
                table: "WorkspaceLatencys");

            migrationBuilder.DropIndex(
                name: "IX_WorkSpaceLatency_Purge",
                table: "WorkspaceLatencys");

            migrationBuilder.DropIndex(
                name: "IX_WorkspaceLatencys_WorkspaceId_TimestampUtc",
                table: "WorkspaceLatencys");

            migrationBuilder.DropIndex(
                name: "IX_WorkspaceBaseline_Purge",
                table: "WorkspaceBaselines");

            migrationBuilder.DropIndex(
                name: "IX_Stats_Purge",
                table: "Stats");

            migrationBuilder.DropIndex(
                name: "IX_RateExceededLog_Purge",
                table: "RateExceededLogs");

            migrationBuilder.DropIndex(
                name: "IX_DorlafenHours_WorkSpaceDirectoryId_WorkspaceID",
                table: "DorlafenHours");

            migrationBuilder.DropIndex(
                name: "IX_Hours_Directory_DateFetched",
                table: "Hours");

            migrationBuilder.DropIndex(
                name: "IX_Hours_WorkSpaceDirectoryId_WorkspaceID",
                table: "Hours");

            migrationBuilder.DropIndex(
                name: "IX_DirectoryWorkspaces_ComputerName",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropIndex(
                name: "IX_DirectoryWorkspaces_Username",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropIndex(
                name: "IX_ComputeAlert_Purge",
                table: "ComputeAlerts");

            migrationBuilder.DropIndex(
                name: "IX_CohortBand_Purge",
                table: "CohortBands");

            migrationBuilder.DropIndex(
                name: "IX_AnomalyMetricAggregated_CreatedUtc",
                table: "AnomalyMetricAggregates");

            migrationBuilder.DropIndex(
                name: "IX_AnomalyMetricAggregated_Instance_Metric_WindowStartUtc",
                table: "AnomalyMetricAggregates");

            migrationBuilder.DropIndex(
                name: "IX_AnomalyMetricAggregated_InstanceId",
                table: "AnomalyMetricAggregates");

            migrationBuilder.DropIndex(
                name: "IX_AnomalyAlert_InstanceId",
                table: "AnomalyAlerts");

            // Dropping RdsDatabaseName discards any values written since Up ran. Running Up again
            // brings the column back empty.
            migrationBuilder.DropColumn(
                name: "RdsDatabaseName",
                table: "CustomSettings");

            // Widening back to nvarchar(max) keeps every stored value, so this direction cannot
            // fail on length.
            migrationBuilder.AlterColumn<string>(
                name: "TenantId",
                table: "DirectoryWorkspaces",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(250)",
                oldMaxLength: 250,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "Unit",
                table: "AnomalyMetricAggregates",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(250)",
                oldMaxLength: 250,
                oldNullable: true);

            // MetricName can be altered here only because the composite index that keyed on it was
            // dropped above.
            migrationBuilder.AlterColumn<string>(
                name: "MetricName",
                table: "AnomalyMetricAggregates",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(32)",
                oldMaxLength: 32,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "InstanceId",
                table: "AnomalyMetricAggregates",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(250)",
                oldMaxLength: 250,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "GroupName",
                table: "AdGroups",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(500)",
                oldMaxLength: 500,
                oldNullable: true);

            // The three original indexes are rebuilt last. WorkspacesWebLogs returns to a
            // single-key index on BucketFileIdentifier.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebLogs_BucketFileIdentifier",
                table: "WorkspacesWebLogs",
                column: "BucketFileIdentifier")
                .Annotation("SqlServer:Clustered", false);

            // Restores the old key order with WorkspaceID first, so seeks on WorkspaceID alone
            // have an index again.
            migrationBuilder.CreateIndex(
                name: "IX_DorlafenHours_WorkspaceID_WorkSpaceDirectoryId",
                table: "DorlafenHours",
                columns: new[] { "WorkspaceID", "WorkSpaceDirectoryId" })
                .Annotation("SqlServer:Clustered", false);

            // Same restoration for Hours, mirroring DorlafenHours.
            migrationBuilder.CreateIndex(
                name: "IX_Hours_WorkspaceID_WorkSpaceDirectoryId",
                table: "Hours",
                columns: new[] { "WorkspaceID", "WorkSpaceDirectoryId" })
                .Annotation("SqlServer:Clustered", false);
        }
    }
}
