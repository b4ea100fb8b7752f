using Models.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260202170325_PostProvisioningProfilesTablesINdex")]
    public partial class PostProvisioningProfilesTablesINdex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_PostProvisioningDeploymentCommands_PostProvisioningDeploymentRunId",
                table: "PostProvisioningDeploymentCommands",
                column: "PostProvisioningDeploymentRunId");

            migrationBuilder.CreateIndex(
                name: "IX_PostProvisioningProfilePackages_PackageId",
                table: "PostProvisioningProfilePackages",
                column: "PackageId");

            migrationBuilder.CreateIndex(
                name: "IX_PostProvisioningProfilePackages_ProfileId_SortOrder",
                table: "PostProvisioningProfilePackages",
                columns: new[] { "ProfileId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_PostProvisioningProfiles_AccountId_Name",
                table: "PostProvisioningProfiles",
                columns: new[] { "AccountId", "Name" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_PostProvisioningProfiles_AccountId_Name",
                table: "PostProvisioningProfiles");

            migrationBuilder.DropIndex(
                name: "IX_PostProvisioningProfilePackages_ProfileId_SortOrder",
                table: "PostProvisioningProfilePackages");

            migrationBuilder.DropIndex(
                name: "IX_PostProvisioningProfilePackages_PackageId",
                table: "PostProvisioningProfilePackages");

            migrationBuilder.DropIndex(
                name: "IX_PostProvisioningDeploymentCommands_PostProvisioningDeploymentRunId",
                table: "PostProvisioningDeploymentCommands");
        }
    }
}
