using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Models.Migrations
{
    public partial class addedapplicationcrashes : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every stored crash record permanently.
            migrationBuilder.DropTable(
                name: "ApplicationCrashes");
        }
    }
}
