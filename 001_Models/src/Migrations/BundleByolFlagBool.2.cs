/*
 * Converts three nullable integer flag columns on WsmBundles into non-null bit columns, and back
 * again on rollback. Up adds each new column with a false default, copies the old values across
 * with SQL, and only then drops the old columns. Down follows the same order for the int columns.
 * Each copy must run after its target column is added and before its source column is dropped. The
 * round trip loses data: any nonzero integer comes back as 1, and Down cannot tell a former 0 from
 * a former NULL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260320111916_BundleByolFlagBool")]
    public partial class BundleByolFlagBool : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Add new bool columns
            migrationBuilder.AddColumn<bool>(
                name: "IsDeveloper",
                table: "WsmBundles",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Non-null with a false default, so existing rows hold 0 until the update below
            // overwrites them.
            migrationBuilder.AddColumn<bool>(
                name: "IsInstructor",
                table: "WsmBundles",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsPdq",
                table: "WsmBundles",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // 2. SQL data migration: convert integer flags to bool columns
            migrationBuilder.Sql("UPDATE WsmBundles SET IsDeveloper = CAST(ISNULL(IsDeveloperApp, 0) AS bit)");
            // SQL Server's cast to bit maps any nonzero integer to 1, so an IsInstructorApp of 5
            // becomes true, while ISNULL turns NULL into 0 and so into false.
            migrationBuilder.Sql("UPDATE WsmBundles SET IsInstructor = CAST(ISNULL(IsInstructorApp, 0) AS bit)");
            migrationBuilder.Sql("UPDATE WsmBundles SET IsPdq = CAST(ISNULL(IsPdqApp, 0) AS bit)");

            // 3. Drop old int columns
            migrationBuilder.DropColumn(name: "IsPdqApp", table: "WsmBundles");
            // The drops come after all three updates; dropping a column any earlier would make its
            // UPDATE fail on a missing column.
            migrationBuilder.DropColumn(name: "IsDeveloperApp", table: "WsmBundles");
            migrationBuilder.DropColumn(name: "IsInstructorApp", table: "WsmBundles");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // 1. Re-add old int columns
            migrationBuilder.AddColumn<int>(
                name: "IsPdqApp",
                table: "WsmBundles",
                type: "int",
                nullable: true);

            // Re-added as nullable with no default, so every row starts as NULL until the update
            // below fills it.
            migrationBuilder.AddColumn<int>(
                name: "IsDeveloperApp",
                table: "WsmBundles",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "IsInstructorApp",
                table: "WsmBundles",
                type: "int",
                nullable: true);

            // 2. Reverse data migration: convert bool back to integer flags (1=true, NULL=false)
            migrationBuilder.Sql("UPDATE WsmBundles SET IsPdqApp = CAST(IsPdq AS int), IsDeveloperApp = CAST(IsDeveloper AS int), IsInstructorApp = CAST(IsInstructor AS int)");

            // Set false values to NULL (since old default was NULL, not 0)
            migrationBuilder.Sql("UPDATE WsmBundles SET IsPdqApp = NULL WHERE IsPdqApp = 0");
            // A false IsDeveloper ends up as NULL rather than 0, so a row that held 0 before Up
            // returns as NULL.
            migrationBuilder.Sql("UPDATE WsmBundles SET IsDeveloperApp = NULL WHERE IsDeveloperApp = 0");
            migrationBuilder.Sql("UPDATE WsmBundles SET IsInstructorApp = NULL WHERE IsInstructorApp = 0");

            // 3. Drop bool columns
            migrationBuilder.DropColumn(name: "IsDeveloper", table: "WsmBundles");

            migrationBuilder.DropColumn(name: "IsInstructor", table: "WsmBundles");

            // Dropped last so the reverse update above can still read it.
            migrationBuilder.DropColumn(name: "IsPdq", table: "WsmBundles");
        }
    }
}
