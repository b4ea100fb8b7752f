/*
 * Adds the ApplicationCrashes table to the database of WsmContext as an Entity Framework Core
 * migration, and removes it again on rollback. The migration attribute gives the identifier that
 * EF Core uses to order migrations and to record which have been applied. Up builds the table with
 * a single-column primary key. Down drops it, so applying Up and then Down leaves the schema as it
 * was before.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260918090000_added-application-crashes")]
    public partial class addedapplicationcrashes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only seven columns are required: CrashId, WindowStartUtc, WindowEndUtc,
            // FirstEventUtc, LastEventUtc, EventId and SourceEventCount. Every other column
            // accepts null, so inserts can leave user, process, module and report details empty.
            // All text columns are unbounded nvarchar(max), and EventRecordIds holds its value as
            // one string rather than as a related table.
            migrationBuilder.CreateTable(
                name: "ApplicationCrashes",
                columns: table => new
                {
                    CrashId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstanceId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WindowsSessionId = table.Column<int>(type: "int", nullable: true),
                    WindowStartUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    WindowEndUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FirstEventUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastEventUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ComputerName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstanceIdSource = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserAttribution = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ApplicationName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ApplicationVersion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ApplicationPath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FaultingModule = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FaultingModuleVersion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExceptionCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FaultOffset = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Provider = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EventId = table.Column<int>(type: "int", nullable: false),
                    ProcessId = table.Column<int>(type: "int", nullable: true),
                    ProcessCreationFileTimeUtc = table.Column<long>(type: "bigint", nullable: true),
                    ReportId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    SourceEventCount = table.Column<int>(type: "int", nullable: false),
                    EventRecordIds = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // CrashId is the only key, and no default value is declared for it, so every
                    // row must arrive with a distinct Guid. No other indexes or foreign keys are
                    // created, so UserId and InstanceId are not linked to any other table.
                    table.PrimaryKey("PK_ApplicationCrashes", x => x.CrashId);
                });
        }

        /// <summary>
        /// Rolls back Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every crash row stored in it.
            migrationBuilder.DropTable(
                name: "ApplicationCrashes");
        }
    }
}
