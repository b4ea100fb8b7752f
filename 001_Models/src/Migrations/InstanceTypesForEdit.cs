using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251017120000_InstanceTypesForEdit")]
    /// <inheritdoc />
    public partial class InstanceTypesForEdit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Ec2InstanceTypes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FriendlyName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstanceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AmiId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    KeyPairName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SecurityGroupId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SubnetId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AwsAccountId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Enabled = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ec2InstanceTypes", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Ec2InstanceTypes");
        }
    }
}
