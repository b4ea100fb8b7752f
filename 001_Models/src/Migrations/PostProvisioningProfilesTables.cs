/*
 * Adds four tables to the schema for post-provisioning profiles, the packages linked to each
 * profile, deployment runs, and the commands issued within a run. Up creates the two parent tables
 * first, so the foreign keys declared on the two child tables can point at them. Down drops the
 * tables in the reverse order. The profile-package link also points at an existing
 * PostProvisioningPackages table, so that table must already exist before Up runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class PostProvisioningProfilesTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Parent table for profile-package links. AccountId is capped at 450 characters rather
            // than max, unlike AccountId in the runs table. Name is required and limited to 200
            // characters.
            migrationBuilder.CreateTable(
                name: "PostProvisioningProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostProvisioningProfiles", x => x.Id);
                });

            // ProfileId is a required Guid here, but this migration declares no constraint on it.
            // Status is stored as a plain int.
            migrationBuilder.CreateTable(
                name: "PostProvisioningDeploymentRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ProfileId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TargetManagedInstanceId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostProvisioningDeploymentRuns", x => x.Id);
                });

            // Joins profiles to packages. SortOrder is an int with no constraint in the schema, so
            // any ordering rule is up to the caller.
            migrationBuilder.CreateTable(
                name: "PostProvisioningProfilePackages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProfileId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PackageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostProvisioningProfilePackages", x => x.Id);
                    // Restrict blocks deleting a package while any profile still links to it.
                    table.ForeignKey(
                        name: "FK_PostProvisioningProfilePackages_PostProvisioningPackages_PackageId",
                        column: x => x.PackageId,
                        principalTable: "PostProvisioningPackages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade means deleting a profile also removes all its package links. The
                    // packages themselves stay.
                    table.ForeignKey(
                        name: "FK_PostProvisioningProfilePackages_PostProvisioningProfiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "PostProvisioningProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Records each command sent for a package within a run. SsmCommandId and DocumentName
            // are optional strings.
            migrationBuilder.CreateTable(
                name: "PostProvisioningDeploymentCommands",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RunId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PackageId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SsmCommandId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DocumentName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PostProvisioningDeploymentRunId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PostProvisioningDeploymentCommands", x => x.Id);
                    // The constraint is on the nullable PostProvisioningDeploymentRunId column,
                    // not on RunId. A command with a null value there is not tied to any run.
                    // Because no onDelete is given, the migration default of NoAction applies, so
                    // a run that still has linked commands cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PostProvisioningDeploymentCommands_PostProvisioningDeploymentRuns_PostProvisioningDeploymentRunId",
                        column: x => x.PostProvisioningDeploymentRunId,
                        principalTable: "PostProvisioningDeploymentRuns",
                        principalColumn: "Id");
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Commands go first because they reference runs. Dropping runs before them would break
            // their foreign key.
            migrationBuilder.DropTable(
                name: "PostProvisioningDeploymentCommands");

            // Profile-package links are dropped before profiles for the same reason. Dropping this
            // table leaves PostProvisioningPackages in place.
            migrationBuilder.DropTable(
                name: "PostProvisioningProfilePackages");

            migrationBuilder.DropTable(
                name: "PostProvisioningDeploymentRuns");

            // Profiles go last, once no table references them any more.
            migrationBuilder.DropTable(
                name: "PostProvisioningProfiles");
        }
    }
}
