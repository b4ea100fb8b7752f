using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251020090000_UNusedWorkSpaceReminders")]
    public partial class UNusedWorkSpaceReminders : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Frequency starts as a time of day; UNusedWorkSpaceRemindersFrequencyAsIntFromTime replaces it with FrequencyDays.
            migrationBuilder.CreateTable(
                name: "EmailReminders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TemplateName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Frequency = table.Column<TimeSpan>(type: "time", nullable: true),
                    Subject = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EmailTemplateId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailReminders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EmailReminders_EmailTemplates_EmailTemplateId",
                        column: x => x.EmailTemplateId,
                        principalTable: "EmailTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_EmailReminders_EmailTemplateId",
                table: "EmailReminders",
                column: "EmailTemplateId");

            migrationBuilder.AddColumn<bool>(
                name: "AutomatedReminder",
                table: "EmailTemplates",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "EnableEmailReminders",
                table: "CustomSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "UnusedDays",
                table: "DirectoryWorkspaces",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "UnusedDays",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropColumn(
                name: "EnableEmailReminders",
                table: "CustomSettings");

            migrationBuilder.DropColumn(
                name: "AutomatedReminder",
                table: "EmailTemplates");

            migrationBuilder.DropTable(
                name: "EmailReminders");
        }
    }
}
