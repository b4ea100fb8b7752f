using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260724072531_workspace-process-optimise-schema")]
    public partial class workspaceprocessoptimiseschema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_WorkspaceProcesses_ComputeTypeName_CreatedDate",
                table: "WorkspaceProcesses",
                columns: new[] { "ComputeTypeName", "CreatedDate" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_WorkspaceProcesses_ComputeTypeName_CreatedDate",
                table: "WorkspaceProcesses");
        }
    }
}
