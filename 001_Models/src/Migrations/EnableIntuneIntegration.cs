/*
 * Entity Framework Core migration that adds an IntuneEnabled flag to PortalConfiguration, with
 * Down removing it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260330083233_EnableIntuneIntegration")]
    public partial class EnableIntuneIntegration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, which a non-nullable bit column needs when
            // the table already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "IntuneEnabled",
                table: "PortalConfiguration",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards stored flag values, and a later Up resets them all to
            // false.
            migrationBuilder.DropColumn(
                name: "IntuneEnabled",
                table: "PortalConfiguration");
        }
    }
}
