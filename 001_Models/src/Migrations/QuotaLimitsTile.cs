/*
 * EF Core migration adding a required boolean QuotaLimits column to UserTileConfigurations,
 * removed again on rollback.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;
namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260325135358_QuotaLimitsTile")]
    public partial class QuotaLimitsTile : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows, so the NOT NULL column can be added to a
            // populated table.
            migrationBuilder.AddColumn<bool>(
                name: "QuotaLimits",
                table: "UserTileConfigurations",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards stored values; reapplying resets every row to false.
            migrationBuilder.DropColumn(
                name: "QuotaLimits",
                table: "UserTileConfigurations");
        }
    }
}
