using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped first and the tables they reference come at the end. A
            // table that another table still points to by foreign key cannot be dropped, so any
            // table added to Up must be dropped here before the tables it references. Running this
            // deletes every row in these tables.
            migrationBuilder.DropTable(
                name: "Activities");

            migrationBuilder.DropTable(
                name: "AppGroupUsers");

            migrationBuilder.DropTable(
                name: "AppStreamApps");

            // The Identity claim, login, role and token tables hold foreign keys to AspNetUsers or
            // AspNetRoles, which is why those two are dropped further down.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            migrationBuilder.DropTable(
                name: "AutoProvisionTags");

            migrationBuilder.DropTable(
                name: "AvailableApps");

            migrationBuilder.DropTable(
                name: "AWSAccounts");

            migrationBuilder.DropTable(
                name: "BundleFilters");

            migrationBuilder.DropTable(
                name: "Bundles");

            migrationBuilder.DropTable(
                name: "ComputeAlerts");

            migrationBuilder.DropTable(
                name: "CustomPasswords");

            migrationBuilder.DropTable(
                name: "CustomSettings");

            migrationBuilder.DropTable(
                name: "Directories");

            migrationBuilder.DropTable(
                name: "DirectoryAccounts");

            migrationBuilder.DropTable(
                name: "EmailTemplates");

            migrationBuilder.DropTable(
                name: "EventLogs");

            migrationBuilder.DropTable(
                name: "Fleets");

            migrationBuilder.DropTable(
                name: "FleetUsage");

            migrationBuilder.DropTable(
                name: "Hours");

            migrationBuilder.DropTable(
                name: "Images");

            migrationBuilder.DropTable(
                name: "DorlafenHours");

            migrationBuilder.DropTable(
                name: "PortalConfiguration");

            migrationBuilder.DropTable(
                name: "PortalUserRoles");

            migrationBuilder.DropTable(
                name: "RateExceededLogs");

            migrationBuilder.DropTable(
                name: "RebootLogs");

            migrationBuilder.DropTable(
                name: "RebootRequestAudits");

            migrationBuilder.DropTable(
                name: "Regions");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "Stats");

            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "TagValues");

            migrationBuilder.DropTable(
                name: "TaskTags");

            migrationBuilder.DropTable(
                name: "TenantConfigOption");

            migrationBuilder.DropTable(
                name: "UserTileConfigurations");

            migrationBuilder.DropTable(
                name: "WorkspaceCharges");

            migrationBuilder.DropTable(
                name: "WorkspaceProvisionLogs");

            migrationBuilder.DropTable(
                name: "WsmLogs");

            // From here on, each table is referenced by tables already dropped above, so this
            // group must stay after them.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "AutoProvision");

            migrationBuilder.DropTable(
                name: "AspNetUsers");

            migrationBuilder.DropTable(
                name: "PortalRoles");

            migrationBuilder.DropTable(
                name: "DirectoryWorkspaces");

            migrationBuilder.DropTable(
                name: "TagNames");

            migrationBuilder.DropTable(
                name: "PortalTasks");

            // Tenants goes last, once every table that may refer to it is gone.
            migrationBuilder.DropTable(
                name: "Tenants");
        }
    }
}
