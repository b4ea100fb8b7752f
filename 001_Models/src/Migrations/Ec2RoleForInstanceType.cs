/*
 * Adds a nullable text column "_x0007Role" to the T_InstanceType table when the migration is
 * applied, and drops it again when the migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260618112920_Ec2RoleForInstanceType")]
    public partial class Ec2RoleForInstanceType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with a NULL default, so existing rows get no value and
            // inserts that leave it out still succeed.
            migrationBuilder.AddColumn<string>(
                name: "_x0007Role",
                table: "T_InstanceType",
                type: "text",
                nullable: true,
                defaultValueSql: "NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, so applying the migration
            // again brings back an empty column.
            migrationBuilder.DropColumn(
                name: "_x0007Role",
                table: "T_InstanceType");
        }
    }
}
