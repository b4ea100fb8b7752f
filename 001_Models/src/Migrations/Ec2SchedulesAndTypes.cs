using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251017090640_Ec2SchedulesAndTypes")]
    public partial class Ec2SchedulesAndTypes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Ec2ScheduleTypes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ScheduleName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WeekdayStart = table.Column<TimeSpan>(type: "time", nullable: true),
                    WeekdayStop = table.Column<TimeSpan>(type: "time", nullable: true),
                    SaturdayStart = table.Column<TimeSpan>(type: "time", nullable: true),
                    SaturdayStop = table.Column<TimeSpan>(type: "time", nullable: true),
                    SundayStart = table.Column<TimeSpan>(type: "time", nullable: true),
                    SundayStop = table.Column<TimeSpan>(type: "time", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ec2ScheduleTypes", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Ec2ScheduleTypes");
        }
    }
}
