/*
 * Entity Framework Core migration that adds a required boolean DisableLogin column to the
 * PortalConfiguration table in Up and drops it again in Down.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations;

/// <inheritdoc />
[DbContext(typeof(WsmContext))]
[Migration("20250514133520_added-disable-login-option")]
public partial class addeddisableloginoption : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is not nullable, the default of false fills it for every existing
        // row.
        migrationBuilder.AddColumn<bool>(
            name: "DisableLogin",
            table: "PortalConfiguration",
            type: "bit",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards stored values, and reapplying Up resets them to false.
        migrationBuilder.DropColumn(
            name: "DisableLogin",
            table: "PortalConfiguration");
    }
}
