using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20241211221904_fixed-workspace-price-precision")]
    public partial class fixedworkspacepriceprecision : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AlterColumn<decimal>(
                name: "PricePerUnit",
                table: "WorkSpacePricing",
                type: "decimal(14,5)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(18,2)",
                precision: 14,
                scale: 5);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AlterColumn<decimal>(
                name: "PricePerUnit",
                table: "WorkSpacePricing",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(14,5)",
                oldPrecision: 14,
                oldScale: 5);
        }
    }
}
