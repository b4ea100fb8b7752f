using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251121164759_SyncOliversChanges")]
    public partial class SyncOliversChanges : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "WorkspaceStartupMetrics",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BaselineUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ProfileMs = table.Column<int>(type: "int", nullable: false),
                    GroupPolicyMs = table.Column<int>(type: "int", nullable: false),
                    ShellMs = table.Column<int>(type: "int", nullable: false),
                    TotalMs = table.Column<int>(type: "int", nullable: false),
                    InstanceId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspaceStartupMetrics", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ChatBotDialogues",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Question = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Response = table.Column<string>(type: "nvarchar(max)", maxLength: 5000, nullable: true),
                    AiModel = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    PromptTokens = table.Column<int>(type: "int", nullable: true),
                    GenerationTokens = table.Column<int>(type: "int", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DialogueTime = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatBotDialogues", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceStartup",
                table: "WorkspaceStartupMetrics",
                columns: new[] { "ComputeTypeName", "BaselineUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ChatBotDialogues");

            migrationBuilder.DropTable(
                name: "WorkspaceStartupMetrics");
        }
    }
}
