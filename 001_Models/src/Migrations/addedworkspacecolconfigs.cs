/*
 * An Entity Framework Core migration for the WsmContext model that, when applied, creates a SQL
 * Server table holding one row of boolean settings per user. The `Migration` attribute's
 * identifier sets where this step falls among the context's other migrations. `Up` runs a single
 * `CreateTable` call, whose column set and key then fix the table's shape in the database.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260303154330_added-workspace-col-configs")]
    public partial class addedworkspacecolconfigs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every flag column is a non-nullable SQL Server `bit` with no default value given, so
            // any row inserted into this table must supply a true or false value for each of them.
            // The table has no timestamps, and nothing beyond `UserId` identifies a row.
            migrationBuilder.CreateTable(
                name: "UserWorkspaceColumnConfigurations",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Starred = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<bool>(type: "bit", nullable: false),
                    MatchingRate = table.Column<bool>(type: "bit", nullable: false),
                    BundleID = table.Column<bool>(type: "bit", nullable: false),
                    RunningProcesses = table.Column<bool>(type: "bit", nullable: false),
                    NextReservation = table.Column<bool>(type: "bit", nullable: false),
                    AppGroups = table.Column<bool>(type: "bit", nullable: false),
                    Address = table.Column<bool>(type: "bit", nullable: false),
                    UserDomain = table.Column<bool>(type: "bit", nullable: false),
                    UserGroups = table.Column<bool>(type: "bit", nullable: false),
                    UserGroupCount = table.Column<bool>(type: "bit", nullable: false),
                    AppCount = table.Column<bool>(type: "bit", nullable: false),
                    AvailableApps = table.Column<bool>(type: "bit", nullable: false),
                    InstalledApps = table.Column<bool>(type: "bit", nullable: false),
                    IPv4Address = table.Column<bool>(type: "bit", nullable: false),
                    LocalPort = table.Column<bool>(type: "bit", nullable: false),
                    SessionID = table.Column<bool>(type: "bit", nullable: false),
                    SessionState = table.Column<bool>(type: "bit", nullable: false),
                    Username = table.Column<bool>(type: "bit", nullable: false),
                    WinstationName = table.Column<bool>(type: "bit", nullable: false),
                    ComputerName = table.Column<bool>(type: "bit", nullable: false),
                    OperatingSystem = table.Column<bool>(type: "bit", nullable: false),
                    State = table.Column<bool>(type: "bit", nullable: false),
                    RunningMode = table.Column<bool>(type: "bit", nullable: false),
                    ComputeType = table.Column<bool>(type: "bit", nullable: false),
                    LastConnected = table.Column<bool>(type: "bit", nullable: false),
                    Tags = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is `UserId` alone, so the table holds at most one row per
                    // user. Inserting a second row with a `UserId` already present fails on this
                    // key, so later changes to a user's flags must update the existing row rather
                    // than add a new one.
                    table.PrimaryKey("PK_UserWorkspaceColumnConfigurations", x => x.UserId);
                });
        }
    }
}
