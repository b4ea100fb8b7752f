#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20250728090000_AddedInstanceIdToActivityAndProcess")]
/// <inheritdoc />
public partial class AddedInstanceIdToActivityAndProcess : Migration {
  #region Methods

  #endregion

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "InstanceId",
            table: "Activities",
            type: "nvarchar(50)",
            maxLength: 50,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "InstanceId",
            table: "WorkspaceProcesses",
            type: "varchar(50)",
            maxLength: 50,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "InstanceId",
            table: "WorkspaceProcesses");

        migrationBuilder.DropColumn(
            name: "InstanceId",
            table: "Activities");
    }
}
