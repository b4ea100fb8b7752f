/*
 * Schema migration that extends the Stats table with disk and network figures. Up adds four
 * non-nullable real columns, which map to C# float, and Down drops the same four so the migration
 * can be rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20250804141125_added-disk-and-network-stats")]
public partial class addeddiskandnetworkstats : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, the default of 0 gives every existing Stats row a
        // value when the column is added.
        _ = migrationBuilder.AddColumn<float>(
            name: "DiskReads",
            table: "Stats",
            type: "real",
            nullable: false,
            defaultValue: 0f);

        _ = migrationBuilder.AddColumn<float>(
            name: "DiskWrites",
            table: "Stats",
            type: "real",
            nullable: false,
            defaultValue: 0f);

        // The network columns follow the same pattern, so rows recorded before this migration read
        // as zero traffic.
        _ = migrationBuilder.AddColumn<float>(
            name: "NetworkReceived",
            table: "Stats",
            type: "real",
            nullable: false,
            defaultValue: 0f);

        _ = migrationBuilder.AddColumn<float>(
            name: "NetworkSent",
            table: "Stats",
            type: "real",
            nullable: false,
            defaultValue: 0f);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the columns discards any recorded values, so rolling back loses that data.
        _ = migrationBuilder.DropColumn(
            name: "DiskReads",
            table: "Stats");

        _ = migrationBuilder.DropColumn(
            name: "DiskWrites",
            table: "Stats");

        _ = migrationBuilder.DropColumn(
            name: "NetworkReceived",
            table: "Stats");

        _ = migrationBuilder.DropColumn(
            name: "NetworkSent",
            table: "Stats");
    }
}
