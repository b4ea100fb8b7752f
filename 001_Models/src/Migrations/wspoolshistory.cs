using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250203150715_ws-pools-history")]
    public partial class wspoolshistory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PoolFkPoolHostory adds the index and the foreign key to WorkspacePools later.

            migrationBuilder.CreateTable(
                name: "WorkspacePoolHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PoolId = table.Column<int>(type: "int", nullable: false),
                    ActiveUserSessions = table.Column<int>(type: "int", nullable: false),
                    ActualUserSessions = table.Column<int>(type: "int", nullable: false),
                    AvailableUserSessions = table.Column<int>(type: "int", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DesiredUserSessions = table.Column<int>(type: "int", nullable: false),
                    DisconnectTimeoutInSeconds = table.Column<int>(type: "int", nullable: false),
                    IdleDisconnectTimeoutInSeconds = table.Column<int>(type: "int", nullable: false),
                    MaxUserDurationInSeconds = table.Column<int>(type: "int", nullable: false),
                    State = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacePoolHistory", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "WorkspacePoolHistory");
        }
    }
}
