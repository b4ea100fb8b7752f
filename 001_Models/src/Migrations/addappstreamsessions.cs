/*
 * Entity Framework Core migration that creates the AppStreamSessions table on upgrade and drops it
 * on rollback. Up defines an identity integer key, nullable nvarchar(max) text columns, and
 * required datetime2 and float columns for the start, expiration and creation times and the
 * duration in hours. The session end time and PriceId are the only nullable non-text columns. Down
 * undoes Up in a single step.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Context.WsmContext))]
    [Migration("20250829093000_add-appstream-sessions")]
    public partial class addappstreamsessions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IsRds, InstanceId and the PriceId key come with later migrations.
            migrationBuilder.CreateTable(
                name: "AppStreamSessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SessionId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FleetName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    StackName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstanceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ImageName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    StartTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExpirationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SessionEndedTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DurationHours = table.Column<double>(type: "float", nullable: false),
                    ConnectionState = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreationDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PriceId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key on Id is the only constraint this migration adds, and Id
                    // takes identity values seeded at 1 with step 1, so no index or uniqueness
                    // rule applies to SessionId.
                    table.PrimaryKey("PK_AppStreamSessions", x => x.Id);
                });
        }

        /// <summary>
        /// Rollback reverses Up by removing the whole table, so any stored session rows are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its primary key, so no separate constraint removal is
            // needed.
            migrationBuilder.DropTable(name: "AppStreamSessions");
        }
    }
}
