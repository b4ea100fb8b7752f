/*
 * Adds three litigation-hold columns to the CustomSettings table in Up, and Down drops the same
 * three so a rollback restores the earlier schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(WsmContext))]
[Migration("20250329112537_added-litigation-hold-info")]
public partial class addedlitigationholdinfo : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with default false, so rows that already exist get false and the column can
        // be added to a populated table.
        migrationBuilder.AddColumn<bool>(
            name: "EnableLitigationHold",
            table: "CustomSettings",
            type: "bit",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "EnableLitigationHoldDailyCheck",
            table: "CustomSettings",
            type: "bit",
            nullable: false,
            defaultValue: false);

        // Nullable with no default, so existing rows hold NULL until a value is written.
        migrationBuilder.AddColumn<string>(
            name: "LitigationHoldSecret",
            table: "CustomSettings",
            type: "nvarchar(max)",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping discards the stored values, so reapplying Up afterwards brings back only the
        // defaults.
        migrationBuilder.DropColumn(
            name: "EnableLitigationHold",
            table: "CustomSettings");

        migrationBuilder.DropColumn(
            name: "EnableLitigationHoldDailyCheck",
            table: "CustomSettings");

        migrationBuilder.DropColumn(
            name: "LitigationHoldSecret",
            table: "CustomSettings");
    }
}
