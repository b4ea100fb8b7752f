/*
 * Entity Framework Core migration that adds a CloudWatchMetrics table of session counts keyed by a
 * GUID; Up creates it and Down removes it again when the migration is rolled back.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class addedcloudwatchmetricstable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All five count columns are non-nullable ints, and Id is the primary key with no
            // database default set here, so each inserted row must carry its own Id and values.
            migrationBuilder.CreateTable(
                name: "CloudWatchMetrics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SessionCountUsed = table.Column<int>(type: "int", nullable: false),
                    SessionCountFree = table.Column<int>(type: "int", nullable: false),
                    SessionUsePercentage = table.Column<int>(type: "int", nullable: false),
                    SessionConnectedCount = table.Column<int>(type: "int", nullable: false),
                    SessionConnectingCount = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_CloudWatchMetrics", x => x.Id));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every metrics row stored in it.
            migrationBuilder.DropTable(
                name: "CloudWatchMetrics");
        }
    }
}
