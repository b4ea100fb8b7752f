/*
 * Schema change that adds pricing, pool, session, directory and activity columns and creates three
 * tables, one of them tied to pools. Up applies the additions and Down removes them, tables first
 * and then each column. Running Down after Up returns the schema to its earlier shape and loses
 * any data held in the new parts.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class ServicesModelColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // New text columns are nullable, so existing rows get null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "ComputerName",
                table: "WorkspacesPoolSessions",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            // BundleId is nullable text of up to 50 characters, the same length Bundle.BundleId
            // uses.
            migrationBuilder.AddColumn<string>(
                name: "BundleId",
                table: "WorkSpacePricing",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            // A required int column needs a value for rows already present, so existing pricing
            // rows get Month 0 and Year 0 until they are updated.
            migrationBuilder.AddColumn<int>(
                name: "Month",
                table: "WorkSpacePricing",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // decimal(14,5) keeps 5 places after the point and 9 before, so the largest price is
            // 999999999.99999 and 0.123456 can't keep its sixth place. Existing rows start at 0.
            migrationBuilder.AddColumn<decimal>(
                name: "PricePerHomeDrive10Gb",
                table: "WorkSpacePricing",
                type: "decimal(14,5)",
                precision: 14,
                scale: 5,
                nullable: false,
                defaultValue: 0m);

            // Same shape as the drive price: required, five decimals, and a default of 0 for old
            // rows.
            migrationBuilder.AddColumn<decimal>(
                name: "PricePerHour",
                table: "WorkSpacePricing",
                type: "decimal(14,5)",
                precision: 14,
                scale: 5,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "PricePerRootVolume80Gb",
                table: "WorkSpacePricing",
                type: "decimal(14,5)",
                precision: 14,
                scale: 5,
                nullable: false,
                defaultValue: 0m);

            // Paired with Month, and both default to 0 for existing rows.
            migrationBuilder.AddColumn<int>(
                name: "Year",
                table: "WorkSpacePricing",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable date, so existing pools carry none.
            migrationBuilder.AddColumn<DateTime>(
                name: "Decommissiontime",
                table: "WorkspacePools",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FleetName",
                table: "WorkspacePools",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            // Both directory-workspace dates are nullable datetime2, so existing rows stay valid
            // without them.
            migrationBuilder.AddColumn<DateTime>(
                name: "EntraJoin",
                table: "DirectoryWorkspaces",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "IntuneEnrollment",
                table: "DirectoryWorkspaces",
                type: "datetime2",
                nullable: true);

            // Location and LoginIpAddress are optional text on activity rows, up to 250 and 50
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "Location",
                table: "Activities",
                type: "nvarchar(250)",
                maxLength: 250,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginIpAddress",
                table: "Activities",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            // The key is SessionId itself, with no identity annotation, so the code that writes
            // each row must supply its id and keep it unique.
            migrationBuilder.CreateTable(
                name: "ApplicationSessionHealth",
                columns: table => new
                {
                    SessionId = table.Column<int>(type: "int", nullable: false),
                    HealthIndex = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationSessionHealth", x => x.SessionId);
                });

            // Id is an identity that starts at 1 and rises by 1, so the database assigns it on
            // insert.
            migrationBuilder.CreateTable(
                name: "AppStreamFleetPrograms",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FleetName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ProgramName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    DisplayName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    IsPrimary = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppStreamFleetPrograms", x => x.Id);
                });

            // Each tag belongs to one pool through PoolId, a required int.
            migrationBuilder.CreateTable(
                name: "WorkspacePoolTags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PoolId = table.Column<int>(type: "int", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Value = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspacePoolTags", x => x.Id);
                    // Cascade delete means removing a pool also removes all its tags, so no tag
                    // can point at a missing pool.
                    table.ForeignKey(
                        name: "FK_WorkspacePoolTags_WorkspacePools_PoolId",
                        column: x => x.PoolId,
                        principalTable: "WorkspacePools",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes PoolId so lookups and cascade deletes by pool don't scan the whole tag
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspacePoolTags_PoolId",
                table: "WorkspacePoolTags",
                column: "PoolId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping each table also removes its key, foreign key and index, so none of these
            // needs dropping on its own.
            migrationBuilder.DropTable(
                name: "ApplicationSessionHealth");

            migrationBuilder.DropTable(
                name: "AppStreamFleetPrograms");

            migrationBuilder.DropTable(
                name: "WorkspacePoolTags");

            // Dropping a column deletes its data, so the prices, months, years and other values
            // added by Up are lost when Down runs.
            migrationBuilder.DropColumn(
                name: "ComputerName",
                table: "WorkspacesPoolSessions");

            migrationBuilder.DropColumn(
                name: "BundleId",
                table: "WorkSpacePricing");

            migrationBuilder.DropColumn(
                name: "Month",
                table: "WorkSpacePricing");

            migrationBuilder.DropColumn(
                name: "PricePerHomeDrive10Gb",
                table: "WorkSpacePricing");

            migrationBuilder.DropColumn(
                name: "PricePerHour",
                table: "WorkSpacePricing");

            migrationBuilder.DropColumn(
                name: "PricePerRootVolume80Gb",
                table: "WorkSpacePricing");

            migrationBuilder.DropColumn(
                name: "Year",
                table: "WorkSpacePricing");

            // Tables this migration only extended keep their rows; only the added columns are
            // removed.
            migrationBuilder.DropColumn(
                name: "Decommissiontime",
                table: "WorkspacePools");

            migrationBuilder.DropColumn(
                name: "FleetName",
                table: "WorkspacePools");

            migrationBuilder.DropColumn(
                name: "EntraJoin",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropColumn(
                name: "IntuneEnrollment",
                table: "DirectoryWorkspaces");

            migrationBuilder.DropColumn(
                name: "Location",
                table: "Activities");

            migrationBuilder.DropColumn(
                name: "LoginIpAddress",
                table: "Activities");
        }
    }
}
