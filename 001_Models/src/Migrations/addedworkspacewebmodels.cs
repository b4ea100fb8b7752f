using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250210090000_added-workspace-web-models")]
    /// <inheritdoc />
    public partial class addedworkspacewebmodels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "WorkspaceWeb",
                table: "CustomSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateTable(
                name: "WorkspacesWebConfigurations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BucketName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacesWebConfigurations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WorkspacesWebInstancePrices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InstanceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PriceHour = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    PriceUser = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacesWebInstancePrices", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WorkspacesWebUser",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    BillingContact = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ChargeCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Country = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Firm = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Firstname = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Function = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SecondaryContact = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Surname = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacesWebUser", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WorkspacesWebPortals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InstancePriceId = table.Column<int>(type: "int", nullable: true),
                    Arn = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                    AwsAccount = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EndPoint = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstanceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IpAccessSettingsArn = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                    MaxConcurrentSessions = table.Column<int>(type: "int", nullable: false),
                    NetworkSettingsArn = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    StatusReason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TrustStoreArn = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                    UserAccessLoggingSettingsArn = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                    UserSettingsArn = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacesWebPortals", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkspacesWebPortals_WorkspacesWebInstancePrices_InstancePriceId",
                        column: x => x.InstancePriceId,
                        principalTable: "WorkspacesWebInstancePrices",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "WorkspacesWebLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PortalId = table.Column<int>(type: "int", nullable: true),
                    PortalUserId = table.Column<int>(type: "int", nullable: true),
                    BucketFileIdentifier = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EventType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PortalArn = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Title = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Url = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacesWebLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkspacesWebLogs_WorkspacesWebPortals_PortalId",
                        column: x => x.PortalId,
                        principalTable: "WorkspacesWebPortals",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_WorkspacesWebLogs_WorkspacesWebUser_PortalUserId",
                        column: x => x.PortalUserId,
                        principalTable: "WorkspacesWebUser",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebUser_Username",
                table: "WorkspacesWebUser",
                column: "Username",
                unique: true,
                filter: "[Username] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebPortals_Arn",
                table: "WorkspacesWebPortals",
                column: "Arn",
                unique: true,
                filter: "[Arn] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebPortals_InstancePriceId",
                table: "WorkspacesWebPortals",
                column: "InstancePriceId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebLogs_BucketFileIdentifier",
                table: "WorkspacesWebLogs",
                column: "BucketFileIdentifier")
                .Annotation("SqlServer:Clustered", false);

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebLogs_PortalId",
                table: "WorkspacesWebLogs",
                column: "PortalId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesWebLogs_PortalUserId",
                table: "WorkspacesWebLogs",
                column: "PortalUserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "WorkspacesWebLogs");

            migrationBuilder.DropTable(
                name: "WorkspacesWebPortals");

            migrationBuilder.DropTable(
                name: "WorkspacesWebUser");

            migrationBuilder.DropTable(
                name: "WorkspacesWebInstancePrices");

            migrationBuilder.DropTable(
                name: "WorkspacesWebConfigurations");

            migrationBuilder.DropColumn(
                name: "WorkspaceWeb",
                table: "CustomSettings");
        }
    }
}
