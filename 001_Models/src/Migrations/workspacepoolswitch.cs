using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Models.Context.WsmContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20241118115421_workspace-pool-switch")]
    public partial class workspacepoolswitch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "WorkspacesPools",
                table: "CustomSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "WorkspacesPools",
                table: "CustomSettings");
        }
    }
}
