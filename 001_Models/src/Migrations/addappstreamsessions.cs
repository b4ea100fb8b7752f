using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Context.WsmContext))]
    [Migration("20250829093000_add-appstream-sessions")]
    public partial class addappstreamsessions : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the whole table, deleting every recorded session row with it.
            migrationBuilder.DropTable(name: "AppStreamSessions");
        }
    }
}
