/*
 * EF Core migration linking WorkspacePoolHistory rows to their pool: Up indexes PoolId and adds a
 * cascading foreign key to WorkspacePools.Id, and Down removes both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250226150059_PoolFkPoolHostory")]
    public partial class PoolFkPoolHostory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index on PoolId speeds up finding one pool's history rows and the foreign key
            // checks.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspacePoolHistory_PoolId",
                table: "WorkspacePoolHistory",
                column: "PoolId");

            // With cascade, deleting a WorkspacePools row also deletes its WorkspacePoolHistory
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_WorkspacePoolHistory_WorkspacePools_PoolId",
                table: "WorkspacePoolHistory",
                column: "PoolId",
                principalTable: "WorkspacePools",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key is dropped before the index, the reverse of Up's order.
            migrationBuilder.DropForeignKey(
                name: "FK_WorkspacePoolHistory_WorkspacePools_PoolId",
                table: "WorkspacePoolHistory");

            migrationBuilder.DropIndex(
                name: "IX_WorkspacePoolHistory_PoolId",
                table: "WorkspacePoolHistory");
        }
    }
}
