/*
 * Entity Framework Core migration whose Up adds a non-nullable bit column GlobalEncryptedCookies
 * to the PortalConfiguration table and whose Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250623104050_added-global-encryption-cookies-flag")]
    public partial class addedglobalencryptioncookiesflag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of false is what every existing
            // PortalConfiguration row receives when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "GlobalEncryptedCookies",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored GlobalEncryptedCookies values, so re-applying Up
            // resets every row to false.
            migrationBuilder.DropColumn(
                name: "GlobalEncryptedCookies",
                table: "PortalConfiguration");
        }
    }
}
