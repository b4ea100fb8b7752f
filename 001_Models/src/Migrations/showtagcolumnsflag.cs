/*
 * EF Core migration that adds a non-nullable boolean ShowColumn to the TagNames table, and drops
 * it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;


#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260703082112_show-tag-columns-flag")]
    public partial class showtagcolumnsflag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default gives rows already in the table a value, which a non-nullable
            // column needs.
            migrationBuilder.AddColumn<bool>(
                name: "ShowColumn",
                table: "TagNames",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses its stored values, so reapplying resets every row to
            // false.
            migrationBuilder.DropColumn(
                name: "ShowColumn",
                table: "TagNames");
        }
    }
}
