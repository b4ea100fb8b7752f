#pragma warning disable
using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251006090000_add-ec2-instance")]
    public partial class addec2instance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Ec2Instances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InstanceId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ComputerName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstanceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BootMode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Platform = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Architecture = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AvailabilityZone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PrivateIpAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PublicIpAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    KeyName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LaunchTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    MonitoringState = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ec2Instances", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Ec2InstanceTags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Ec2InstanceId = table.Column<int>(type: "int", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ec2InstanceTags", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Ec2InstanceTags_Ec2Instances_Ec2InstanceId",
                        column: x => x.Ec2InstanceId,
                        principalTable: "Ec2Instances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Ec2InstanceTags_Ec2InstanceId",
                table: "Ec2InstanceTags",
                column: "Ec2InstanceId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Ec2InstanceTags");

            migrationBuilder.DropTable(
                name: "Ec2Instances");
        }
    }
}
