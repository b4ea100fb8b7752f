using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [MigrationAttribute("20240624072404_add-service-quotas")]
    public partial class addservicequotas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ServiceQuotas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    Error = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GraphicsProWs = table.Column<int>(type: "int", nullable: false),
                    GraphicsWs = table.Column<int>(type: "int", nullable: false),
                    GraphicsWsFree = table.Column<int>(type: "int", nullable: false),
                    GraphicsWsProFree = table.Column<int>(type: "int", nullable: false),
                    Region = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    StandardWs = table.Column<int>(type: "int", nullable: false),
                    StandardWsFree = table.Column<int>(type: "int", nullable: false),
                    StandbyWs = table.Column<int>(type: "int", nullable: false),
                    StandbyWsFree = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceQuotas", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ServiceQuotas");
        }
    }
}
