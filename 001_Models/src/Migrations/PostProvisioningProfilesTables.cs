using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class PostProvisioningProfilesTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped in this order so each goes before any table it may reference;
            // profiles go last.
            migrationBuilder.DropTable(
                name: "PostProvisioningDeploymentCommands");

            migrationBuilder.DropTable(
                name: "PostProvisioningProfilePackages");

            migrationBuilder.DropTable(
                name: "PostProvisioningDeploymentRuns");

            migrationBuilder.DropTable(
                name: "PostProvisioningProfiles");
        }
    }
}
