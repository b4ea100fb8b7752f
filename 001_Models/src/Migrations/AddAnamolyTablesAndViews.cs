/*
 * Sets up the storage for anomaly detection as four independent SQL Server tables, none with a
 * foreign key to another. Up creates an alert log, a table of suppression rules, per-cohort
 * percentile bands and per-instance baselines. Down drops the same four tables again. Every
 * numeric measure uses decimal(18,4), which keeps four fractional digits and at most fourteen
 * integer digits, for example 12345678901234.5678.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class AddAnamolyTablesAndViews : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Alert rows get a bigint identity with seed 1 and step 1, so keys run 1, 2, 3 and so
            // on. Severity and Status are non-null tinyint values in the range 0 to 255. The score
            // and baseline columns are nullable, so an alert can be stored without them.
            // EvidenceJson is nvarchar(max) and has no length limit. The acknowledged and closed
            // user and time pairs stay null until they are filled in, while DetectedUtc must
            // always be set.
            migrationBuilder.CreateTable(
                name: "AnomalyAlerts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InstanceId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    WorkSpId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Username = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Metric = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Severity = table.Column<byte>(type: "tinyint", nullable: false),
                    Score = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Observed = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    BaselineCenter = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    BaselineDispersion = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    EvidenceJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<byte>(type: "tinyint", nullable: false),
                    AcknowledgedBy = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    AcknowledgedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ClosedBy = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ClosedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DetectedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The only key is Id. This migration adds no index on InstanceId, Metric or
                    // Status, so filtering on those columns has no index to use.
                    table.PrimaryKey("PK_AnomalyAlerts", x => x.Id);
                });

            // The instance column is named WorkSpId until updateinstanceUdToBeStandardAnomolyReference
            // renames it and adds ExpiresUtc.
            migrationBuilder.CreateTable(
                name: "AnomalySuppressors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    WorkSpId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Metric = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Cron = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ProcessName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Contains = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Note = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedBy = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // Every rule column except Active and CreatedUtc is nullable, so a suppressor
                    // row may leave any of its matching fields empty. Note allows up to 500
                    // characters and CreatedBy up to 200.
                    table.PrimaryKey("PK_AnomalySuppressors", x => x.Id);
                });

            // All five key columns are non-null because they form the primary key. The four
            // percentile columns are nullable, so a band can exist before any of its percentiles
            // has a value.
            migrationBuilder.CreateTable(
                name: "CohortBands",
                columns: table => new
                {
                    BundleId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    HourOfWeek = table.Column<byte>(type: "tinyint", nullable: false),
                    Metric = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    P50 = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    P90 = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    P95 = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    P99 = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows only one band row per bundle, compute type, region,
                    // hour of week and metric, and a second insert with the same five values
                    // fails. HourOfWeek is limited only by the tinyint range. Metric here holds at
                    // most 24 characters, while AnomalyAlerts.Metric allows 32.
                    table.PrimaryKey("PK_CohortBands", x => new { x.BundleId, x.ComputeTypeName, x.Region, x.HourOfWeek, x.Metric });
                });

            // Unlike the alert columns of the same kind, Center and Dispersion are non-null, so a
            // baseline row cannot be saved without both values.
            migrationBuilder.CreateTable(
                name: "WorkspaceBaselines",
                columns: table => new
                {
                    InstanceId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Metric = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false),
                    Window = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    Center = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Dispersion = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The three-column key allows one baseline per instance, metric and window.
                    // For example, InstanceId "a", Metric "cpu" and Window "7d" can appear only
                    // once.
                    table.PrimaryKey("PK_WorkspaceBaselines", x => new { x.InstanceId, x.Metric, x.Window });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign keys link these tables, so they can be dropped in any order. Each drop
            // also deletes all rows in that table.
            migrationBuilder.DropTable(
                name: "AnomalyAlerts",
                schema: null);

            // Passing a null schema drops the table from the connection's default schema, which is
            // where Up created it.
            migrationBuilder.DropTable(
                name: "AnomalySuppressors",
                schema: null);

            // Dropping this table removes every stored percentile band together with its composite
            // key.
            migrationBuilder.DropTable(
                name: "CohortBands",
                schema: null);

            // Dropping this table removes every stored baseline, and Up must run again before any
            // code can write baselines.
            migrationBuilder.DropTable(
                name: "WorkspaceBaselines",
                schema: null);
        }
    }
}
