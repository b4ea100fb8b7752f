using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Context.WsmContext))]
    [Migration("20260115130224_AddUsernameToWorkSpaceSchedule")]
    public partial class AddUsernameToWorkSpaceSchedule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Username",
                table: "WorkspaceSchedules",
                type: "nvarchar(150)",
                maxLength: 150,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Username",
                table: "WorkspaceSchedules");
        }
    }
}
