/*
 * Rewrites existing WorkspaceProvisionLogs rows so their Creation and Deletion flags become a
 * single Action value using raw SQL; Down is empty, so rolling back leaves the rewritten values.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable
namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class MigrateHistoryToEnum : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows whose Action is still 0 change. Creation is checked first, so a row with
            // both flags set gets 1. Deletion alone gives 2, and a row with neither flag gets
            // NULL.
            migrationBuilder.Sql(@"
                UPDATE WorkspaceProvisionLogs
                SET Action =
                    CASE
                        WHEN Creation = 1 THEN 1
                        WHEN Deletion = 1 THEN 2
                        ELSE NULL
                    END
                WHERE Action = 0;
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
