using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class addedworkspacepool : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop the foreign key first; SQL Server refuses to drop WorkspacePools while a
            // constraint still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_WorkspacesPoolSessions_WorkspacePools_PoolId",
                table: "WorkspacesPoolSessions");

            migrationBuilder.DropTable(
                name: "WorkspacePools");

            // Drop the index before PoolId changes type, since SQL Server cannot alter an indexed
            // column.
            migrationBuilder.DropIndex(
                name: "IX_WorkspacesPoolSessions_PoolId",
                table: "WorkspacesPoolSessions");

            migrationBuilder.DropColumn(
                name: "AwsPoolId",
                table: "WorkspacesPoolSessions");

            migrationBuilder.AlterColumn<string>(
                name: "PoolId",
                table: "WorkspacesPoolSessions",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "int");
        }
    }
}
