using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250327160000_added-ad-group-to-wsm-role-mapping")]
    public partial class addedadgrouptowsmrolemapping : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "AdGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GroupName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ObjectGuid = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AdGroups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AdGroupRoleMappings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ActiveDirectoryGroupId = table.Column<int>(type: "int", nullable: false),
                    WsmRoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AdGroupRoleMappings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AdGroupRoleMappings_AdGroups_ActiveDirectoryGroupId",
                        column: x => x.ActiveDirectoryGroupId,
                        principalTable: "AdGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AdGroupRoleMappings_AspNetRoles_WsmRoleId",
                        column: x => x.WsmRoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AdAssignRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ActiveDirectoryGroupId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WsmRoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DateAssigned = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AdAssignRoles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AdAssignRoles_AdGroups_ActiveDirectoryGroupId",
                        column: x => x.ActiveDirectoryGroupId,
                        principalTable: "AdGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AdAssignRoles_AspNetRoles_WsmRoleId",
                        column: x => x.WsmRoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AdAssignRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AdGroupRoleMappings_ActiveDirectoryGroupId",
                table: "AdGroupRoleMappings",
                column: "ActiveDirectoryGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_AdGroupRoleMappings_WsmRoleId",
                table: "AdGroupRoleMappings",
                column: "WsmRoleId");

            migrationBuilder.CreateIndex(
                name: "IX_AdAssignRoles_ActiveDirectoryGroupId",
                table: "AdAssignRoles",
                column: "ActiveDirectoryGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_AdAssignRoles_UserId",
                table: "AdAssignRoles",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AdAssignRoles_WsmRoleId",
                table: "AdAssignRoles",
                column: "WsmRoleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AdAssignRoles");

            migrationBuilder.DropTable(
                name: "AdGroupRoleMappings");

            migrationBuilder.DropTable(
                name: "AdGroups");
        }
    }
}
