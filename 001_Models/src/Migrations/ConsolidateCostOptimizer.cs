/*
 * Moves the COVersion column from PortalConfiguration to AWSAccounts as a nullable string capped
 * at 20 characters, and drops CostBucket, CostOptimizer and DryRun from PortalConfiguration and
 * COBucket and DryRun from DirectoryAccounts, with Down restoring the earlier schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260501092558_ConsolidateCostOptimizer")]
    public partial class ConsolidateCostOptimizer : Migration
    {
        /// <summary>
        /// No data is copied before the drops, so existing PortalConfiguration COVersion values are
        /// lost and the new AWSAccounts column starts null on every row.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn("COVersion", "PortalConfiguration");

            migrationBuilder.DropColumn("CostBucket", "PortalConfiguration");

            migrationBuilder.DropColumn("CostOptimizer", "PortalConfiguration");

            migrationBuilder.DropColumn("DryRun", "PortalConfiguration");

            migrationBuilder.DropColumn("COBucket", "DirectoryAccounts");

            migrationBuilder.DropColumn("DryRun", "DirectoryAccounts");

            migrationBuilder.AddColumn<string>(
                name: "COVersion",
                table: "AWSAccounts",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);
        }

        /// <summary>
        /// Restored columns come back without their former data: string columns hold null, bit
        /// columns hold false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This discards any COVersion values written to AWSAccounts since Up ran.
            migrationBuilder.DropColumn("COVersion", "AWSAccounts");

            // The restored column is nvarchar(max), unlike the 20-character limit Up gives the
            // AWSAccounts column.
            migrationBuilder.AddColumn<string>(
                name: "COVersion",
                table: "PortalConfiguration",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CostBucket",
                table: "PortalConfiguration",
                type: "nvarchar(350)",
                maxLength: 350,
                nullable: true);

            // The defaultValue of false lets this non-nullable column be added to a table that
            // already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "CostOptimizer",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "DryRun",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "COBucket",
                table: "DirectoryAccounts",
                type: "nvarchar(350)",
                maxLength: 350,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "DryRun",
                table: "DirectoryAccounts",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }
    }
}
