/*
 * Adds one SQL Server table of pricing rows to the database behind WsmContext, and removes it
 * again on rollback. Each row holds descriptive text columns, a server cost and an expiration
 * date. EF Core calls Up when this migration is applied and Down when it is reverted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using db = Models.Context.WsmContext;


#nullable disable

namespace Models.Migrations;

[DbContext(typeof(db))]
[Migration("20250901112308_appstream-pricing-model")]
public partial class appstreampricingmodel : Migration
{
  /// <inheritdoc />
  protected override void Up(MigrationBuilder migrationBuilder)
  {
    // Only Server_Cost and ExpirationDate are non-nullable, so inserts must supply them, while
    // every text column may be null up to its nvarchar length. Identity "1, 1" starts Id at 1 and
    // adds 1 per row. decimal(14,5) keeps 9 digits before the point and 5 after, for example
    // 123456789.12345.
    migrationBuilder.CreateTable(
        name: "AppStreamPricing",
        columns: table => new
        {
          Id = table.Column<int>(type: "int", nullable: false)
              .Annotation("SqlServer:Identity", "1, 1"),
          Model_Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          Enterprise_Product_Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          AWS_Service_Description = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          Category_Name = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
          Instance_Family_Type = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
          Resource_Identifier = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
          Fleet_Type = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          Operating_System = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          License_Included = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          Location_Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          Location_Code = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
          Operating_System_ValueId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
          Server_Cost = table.Column<decimal>(type: "decimal(14,5)", precision: 14, scale: 5, nullable: false),
          ExpirationDate = table.Column<DateTime>(type: "datetime2", nullable: false)
        },
        constraints: table =>
        {
          // Id, filled by the identity above, is the row's only key.
          table.PrimaryKey("PK_AppStreamPricing", x => x.Id);
        });
  }

  /// <inheritdoc />
  protected override void Down(MigrationBuilder migrationBuilder)
  {
    // Dropping the table deletes all of its rows, and reapplying Up later recreates it empty.
    migrationBuilder.DropTable(
        name: "AppStreamPricing");
  }
}
