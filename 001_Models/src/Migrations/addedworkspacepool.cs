/*
 * Links each WorkspacesPoolSessions row to a new WorkspacePools table through an integer foreign
 * key, and adds AwsPoolId to hold a text pool id. Up converts PoolId first, then creates the pool
 * table, its index and the foreign key that depends on both. Down undoes these steps, dropping the
 * foreign key before the table it points to, and turns PoolId back into nullable text.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class addedworkspacepool : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PoolId changes from the AWS id text to an int key; existing values must convert to int.
            migrationBuilder.AlterColumn<int>(
                name: "PoolId",
                table: "WorkspacesPoolSessions",
                type: "int",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // AwsPoolId is nullable and has no default, so rows that already exist get NULL here;
            // nothing in this migration copies values into it.
            migrationBuilder.AddColumn<string>(
                name: "AwsPoolId",
                table: "WorkspacesPoolSessions",
                type: "nvarchar(max)",
                nullable: true);

            // The identity seed and step of "1, 1" give the first pool Id 1, then 2 and so on.
            // This table's own PoolId is 50-character text, separate from the integer PoolId in
            // the sessions table.
            migrationBuilder.CreateTable(
                name: "WorkspacePools",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ActiveUserSessions = table.Column<int>(type: "int", nullable: false),
                    ActualUserSessions = table.Column<int>(type: "int", nullable: false),
                    AvailableUserSessions = table.Column<int>(type: "int", nullable: false),
                    BundleId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    DesiredUserSessions = table.Column<int>(type: "int", nullable: false),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DisconnectTimeoutInSeconds = table.Column<int>(type: "int", nullable: false),
                    IdleDisconnectTimeoutInSeconds = table.Column<int>(type: "int", nullable: false),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    MaxUserDurationInSeconds = table.Column<int>(type: "int", nullable: false),
                    PoolArn = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    PoolId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    PoolName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    State = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // The primary key on Id is what the sessions foreign key below targets as its
                    // principal column.
                    table.PrimaryKey("PK_WorkspacePools", x => x.Id);
                });

            // Indexing PoolId lets pool-to-session lookups and cascading deletes find matching
            // session rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_WorkspacesPoolSessions_PoolId",
                table: "WorkspacesPoolSessions",
                column: "PoolId");

            // Cascade means deleting a pool also deletes its sessions. The constraint is checked
            // against rows already present, so every existing PoolId must match a WorkspacePools
            // Id, and that table starts empty.
            migrationBuilder.AddForeignKey(
                name: "FK_WorkspacesPoolSessions_WorkspacePools_PoolId",
                table: "WorkspacesPoolSessions",
                column: "PoolId",
                principalTable: "WorkspacePools",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key has to go first, because SQL Server will not drop a table that a
            // constraint still references.
            migrationBuilder.DropForeignKey(
                name: "FK_WorkspacesPoolSessions_WorkspacePools_PoolId",
                table: "WorkspacesPoolSessions");

            // Dropping the table removes every stored pool row along with it.
            migrationBuilder.DropTable(
                name: "WorkspacePools");

            // The index sits on the sessions table, so it can still be dropped after
            // WorkspacePools is gone.
            migrationBuilder.DropIndex(
                name: "IX_WorkspacesPoolSessions_PoolId",
                table: "WorkspacesPoolSessions");

            // Any values held in AwsPoolId are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "AwsPoolId",
                table: "WorkspacesPoolSessions");

            // Existing integer keys become their text form, for example 3 becomes "3".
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
