using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260202145916_PostProvisioningTable")]
    public partial class PostProvisioningTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "PostProvisioningPackages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Version = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    InstallerType = table.Column<int>(type: "int", nullable: false),
                    BucketName = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    ObjectKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    SilentArgs = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    MsiArgs = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DetectMode = table.Column<int>(type: "int", nullable: false),
                    DetectFilePath = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    DetectMsiProductCode = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DetectRegPath = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    DetectRegName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DetectRegExpected = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    ExpectedSha256 = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostProvisioningPackages", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PostProvisioningPackages");
        }
    }
}
