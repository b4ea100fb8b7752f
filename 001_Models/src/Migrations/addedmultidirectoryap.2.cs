/*
 * Adds Quavera and SecurityController directory ids to KioskUsers, four stored computed bit flags
 * plus two filtered unique indexes to Employees, and directory settings to Companies. The flags
 * are derived in SQL from directory id columns on Employees, and each is indexed once it exists.
 * Up creates all columns before any index, because an index can only name a column that is already
 * there. Down reverses this by dropping every index first, then the columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;
#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260217160333_added-multi-directory-ap")]
    public partial class addedmultidirectoryap : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, every existing KioskUsers row receives the
            // empty-string default when it is added.
            migrationBuilder.AddColumn<string>(
                name: "QuaveraDirectoryObjectId",
                table: "KioskUsers",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Follows the same non-nullable, empty-default pattern as the Quavera id just above.
            migrationBuilder.AddColumn<string>(
                name: "SecurityControllerDirectoryObjectId",
                table: "KioskUsers",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // The flag is 1 only when the trimmed id is non-empty. For example, 'abc' gives 1,
            // while '   ' trims to '' and gives 0, and NULL fails the IS NOT NULL test and gives
            // 0. Being stored, the value is held in the row rather than worked out on each read.
            migrationBuilder.AddColumn<bool>(
                name: "HasAdDirectoryObjectId",
                table: "Employees",
                type: "bit",
                nullable: false,
                computedColumnSql: "CASE WHEN [DirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([DirectoryObjectId])) <> '' THEN 1 ELSE 0 END",
                stored: true);

            // Depends on QuaveraDirectoryObjectId already existing on Employees. Blank or
            // whitespace-only values yield 0.
            migrationBuilder.AddColumn<bool>(
                name: "HasQuaveraDirectoryObjectId",
                table: "Employees",
                type: "bit",
                nullable: false,
                computedColumnSql: "CASE WHEN [QuaveraDirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([QuaveraDirectoryObjectId])) <> '' THEN 1 ELSE 0 END",
                stored: true);

            // Uses the same trimmed non-empty rule as the AD flag, applied to the
            // SecurityController id.
            migrationBuilder.AddColumn<bool>(
                name: "HasSecurityControllerDirectoryObjectId",
                table: "Employees",
                type: "bit",
                nullable: false,
                computedColumnSql: "CASE WHEN [SecurityControllerDirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([SecurityControllerDirectoryObjectId])) <> '' THEN 1 ELSE 0 END",
                stored: true);

            // Set to 1 only when the AD id is present and either other directory id is absent. For
            // example, AD and Quavera set with SecurityController blank gives 1. A blank AD id
            // gives 0 whatever the others hold. Null and whitespace are treated the same as
            // elsewhere in this migration.
            migrationBuilder.AddColumn<bool>(
                name: "HasIncompleteLicenseAssignment",
                table: "Employees",
                type: "bit",
                nullable: false,
                computedColumnSql: "CASE\n    WHEN (\n        (\n            ([DirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([DirectoryObjectId])) <> '')\n            AND (([QuaveraDirectoryObjectId] IS NULL OR LTRIM(RTRIM([QuaveraDirectoryObjectId])) = ''))\n        )\n        OR\n        (\n            ([DirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([DirectoryObjectId])) <> '')\n            AND (([SecurityControllerDirectoryObjectId] IS NULL OR LTRIM(RTRIM([SecurityControllerDirectoryObjectId])) = ''))\n        )\n    ) THEN 1\n    ELSE 0\nEND",
                stored: true);

            // Unlike the other Companies strings, this one is nullable and has no default, so
            // existing companies read NULL.
            migrationBuilder.AddColumn<string>(
                name: "AdUpnPrefix",
                table: "Companies",
                type: "nvarchar(max)",
                nullable: true);

            // Existing companies get the empty string here, so this column never reads NULL.
            migrationBuilder.AddColumn<string>(
                name: "QuaveraDomain",
                table: "Companies",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Existing companies start with this setting off.
            migrationBuilder.AddColumn<bool>(
                name: "DoesSyncAdGroupsLicenses",
                table: "Companies",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Like QuaveraDomain, existing companies receive the empty string.
            migrationBuilder.AddColumn<string>(
                name: "SecurityControllerDomain",
                table: "Companies",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // The filter keeps NULL and blank ids out of this unique index. Many employees can
            // therefore lack a Quavera id, while any two non-blank ids must differ.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_QuaveraDirectoryObjectId",
                table: "Employees",
                column: "QuaveraDirectoryObjectId",
                unique: true,
                filter: "[QuaveraDirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([QuaveraDirectoryObjectId])) <> ''");

            // This index names the computed flag, so it has to run after that column is added
            // above.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_HasAdDirectoryObjectId",
                table: "Employees",
                column: "HasAdDirectoryObjectId");

            // Like the AD flag index, this one relies on the stored Quavera flag already being in
            // place.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_HasQuaveraDirectoryObjectId",
                table: "Employees",
                column: "HasQuaveraDirectoryObjectId");

            // Indexes the combined flag, whose rule is described where that column is added.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_HasIncompleteLicenseAssignment",
                table: "Employees",
                column: "HasIncompleteLicenseAssignment");

            // Indexes the SecurityController flag added earlier in Up.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_HasSecurityControllerDirectoryObjectId",
                table: "Employees",
                column: "HasSecurityControllerDirectoryObjectId");

            // Same filtered uniqueness as the Quavera index: blank or NULL SecurityController ids
            // are left out, and non-blank ids must differ.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_SecurityControllerDirectoryObjectId",
                table: "Employees",
                column: "SecurityControllerDirectoryObjectId",
                unique: true,
                filter: "[SecurityControllerDirectoryObjectId] IS NOT NULL AND LTRIM(RTRIM([SecurityControllerDirectoryObjectId])) <> ''");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes go first in Down, since a column cannot be dropped while an index still
            // covers it.
            migrationBuilder.DropIndex(
                name: "IX_Employees_QuaveraDirectoryObjectId",
                table: "Employees");

            migrationBuilder.DropIndex(
                name: "IX_Employees_HasAdDirectoryObjectId",
                table: "Employees");

            migrationBuilder.DropIndex(
                name: "IX_Employees_HasQuaveraDirectoryObjectId",
                table: "Employees");

            migrationBuilder.DropIndex(
                name: "IX_Employees_HasIncompleteLicenseAssignment",
                table: "Employees");

            migrationBuilder.DropIndex(
                name: "IX_Employees_HasSecurityControllerDirectoryObjectId",
                table: "Employees");

            migrationBuilder.DropIndex(
                name: "IX_Employees_SecurityControllerDirectoryObjectId",
                table: "Employees");

            // Column drops begin only after all six Employees indexes are gone.
            migrationBuilder.DropColumn(
                name: "QuaveraDirectoryObjectId",
                table: "KioskUsers");

            migrationBuilder.DropColumn(
                name: "SecurityControllerDirectoryObjectId",
                table: "KioskUsers");

            // On Employees only the computed flags are dropped. The directory id columns they read
            // are not touched here.
            migrationBuilder.DropColumn(
                name: "HasAdDirectoryObjectId",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "HasQuaveraDirectoryObjectId",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "HasSecurityControllerDirectoryObjectId",
                table: "Employees");

            // The combined flag reads the same id columns as the other flags, so dropping the
            // flags in any order leaves those ids intact.
            migrationBuilder.DropColumn(
                name: "HasIncompleteLicenseAssignment",
                table: "Employees");

            // The Companies columns have no indexes, so they can be dropped directly.
            migrationBuilder.DropColumn(
                name: "AdUpnPrefix",
                table: "Companies");

            migrationBuilder.DropColumn(
                name: "QuaveraDomain",
                table: "Companies");

            migrationBuilder.DropColumn(
                name: "DoesSyncAdGroupsLicenses",
                table: "Companies");

            // This is the last step of Down. It undoes the final Companies column that Up added.
            migrationBuilder.DropColumn(
                name: "SecurityControllerDomain",
                table: "Companies");
        }
    }
}
