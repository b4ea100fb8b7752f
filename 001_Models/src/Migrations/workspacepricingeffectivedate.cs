using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;



using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20241211090000_workspace-pricing-effective-date")]
    /// <inheritdoc />
    public partial class workspacepricingeffectivedate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable, so existing price rows need a default; they get 0001-01-01.
            migrationBuilder.AddColumn<DateTime>(
                name: "EffectiveDate",
                table: "WorkSpacePricing",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "EffectiveDate",
                table: "WorkSpacePricing");
        }
    }
}
